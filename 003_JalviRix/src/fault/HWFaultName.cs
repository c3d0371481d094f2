namespace JalviRix.fault
{
    /// <summary>
    /// Values may travel to the UI as numbers, so keep them stable.
    /// </summary>
    public enum HWFaultName
    {
        /// <summary>
        /// 用户未登录
        /// </summary>
        NoLogin = 0,

        /// <summary>
        /// 网络异常
        /// </summary>
        NetworkError = 1,

        /// <summary>
        /// 没有权限
        /// </summary>
        NoPermission = 2,

        /// <summary>
        /// 被踢，同时在线的异地登陆
        /// </summary>
        BeKicked = 3,

        /// <summary>
        /// ip发生变化
        /// </summary>
        IPChange = 4,

        /// <summary>
        /// 警告通知
        /// </summary>
        WarnNotice = 5,

    }
}
