namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 回调
    /// </summary>
    interface ICallback
    {
        /// <summary>
        /// Lowercase name. It is not the same as the Callback property convention.
        /// </summary>
        void callback();
    }
}
