/*
 * Client, order status, and an unmanaged block of order IDs with its count.
 */
using System;

namespace PELMEVEL.Cardio.DcpWrapper
{
    internal struct DcpOrdersChange
    {
        public DcpClientId ClientId;
        public OrderStatus OrderStatus;

        public int OrderIdCount;
        public IntPtr OrderIDs;
    }

}
