namespace SmartByteTelemetry
{
    internal sealed partial class Settings1
    {
        /// <summary>
        /// Mono's ApplicationSettingsBase.Reset restores only the values already read, so one is
        /// read first; that loads them all.
        /// </summary>
        public new void Reset()
        {
            _ = FirstRun;
            base.Reset();
        }
    }
}
