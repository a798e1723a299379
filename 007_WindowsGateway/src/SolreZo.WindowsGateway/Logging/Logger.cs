namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Base class of the gateway's loggers.
    /// </summary>
    public abstract class Logger
    {
        public abstract void Log(string message, LogLevel level);

        protected static bool IsEnabled(LogLevel level)
        {
            LogLevel configured;
            // A missing settings object or an unparsable level (matched ignoring case) falls back
            // to Normal. A message passes when its level's enum value is at or above the
            // configured one.
            if (!System.Enum.TryParse(WindowsGateway.Settings?.Loglevel, true, out configured))
                configured = LogLevel.Normal;
            return level >= configured;
        }
    }
}
