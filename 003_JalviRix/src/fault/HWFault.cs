/*
 * Holds the JSON fault body that is deserialized when a response carries an X-Fault-Name header.
 */
namespace JalviRix.fault
{
    public class HWFault
    {
        //错误码
        public string faultCode { get; set; }
        //错误描述
        public string faultStr { get; set; }
        //错误名称
        public string faultName { get; set; }
        //跳转
        public string go2URL { get; set; }
    }
}
