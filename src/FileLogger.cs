namespace almedor.SkinBuilder
{
    using System;
    using System.IO;

    [Serializable]
    public class FileLogger : ILogger
    {
        // Fixed at creation, so that a server running this logger writes to the caller's folder.
        private readonly string path = Path.GetFullPath("skinbuilder.log");

        public void Log(string message)
        {
            File.AppendAllText(path, message + Environment.NewLine);
        }
    }
}
