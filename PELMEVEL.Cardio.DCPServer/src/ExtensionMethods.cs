using System;
using System.Collections.Generic;


namespace PELMEVEL.Cardio.DCPServer {
	public static class ExtensionMethods {

		//
		// Summary:
		//     Returns the given exception along with all of its inner messages up to the end
		//     of the exception hierarchy.
		//
		// Parameters:
		//   e:
		//     The exception whose message to report
		//
		// Returns:
		//     IEnumerable<string> The messages of the exception and of its inner exceptions.
		//
		public static IEnumerable<string> Report(this Exception e) {
			// Walks the inner exceptions from the outermost one. A null e throws at the first
			// Message access.
			List<string> errors = new List<string>();
			Exception ex = e;
			do {
				errors.Add(ex.Message);
				ex = ex.InnerException;
			} while (ex != null);
			return errors;
		}
	}
}
