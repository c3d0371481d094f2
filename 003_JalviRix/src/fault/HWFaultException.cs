/*
 * Exception carrying a fault category and a message; the REST executor throws it for server
 * faults, network failures and error status codes.
 */
using System;

namespace JalviRix.fault
{
    /// <summary>
    /// WEB接口调用过程中发生的异常
    /// </summary>
    public class HWFaultException : ApplicationException
    {
        public HWFaultName FaultName { get; set; }

        public string FaultMessage { get; set; }

        /// <summary>
        /// The message goes to the base class as well, so Message and FaultMessage always match
        /// when the object is constructed.
        /// </summary>
        public HWFaultException(HWFaultName faultName, string faultMessage) : base(faultMessage)
        {
            this.FaultName = faultName;
            this.FaultMessage = faultMessage;
        }
    }
}
