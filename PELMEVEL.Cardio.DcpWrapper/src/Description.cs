/*
 * Defines an attribute that attaches display text to enum members, and an extension that returns
 * that text or else falls back to the enum's own ToString.
 */
using System;

namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// Helper class and Extension method to get the description of DCP enums.
    /// </summary>
    public class Description : Attribute
    {
        public Description(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public static class GenConvert
    {
        public static string GetDescription(this Enum enumValue)
        {
            System.Type type = enumValue.GetType();
            // A value that is not a single named member finds no member, such as a flags
            // combination ("A, B") or an undefined number ("5"). The method then returns that
            // ToString text unchanged.
            System.Reflection.MemberInfo[] memInfo = type.GetMember(enumValue.ToString());
            if (memInfo.Length > 0)
            {
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(Description), false);
                if (attrs.Length > 0)
                {
                    return ((Description)attrs[0]).Text;
                }
            }

            return enumValue.ToString();
        }
    }
}
