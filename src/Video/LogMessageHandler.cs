namespace CALVOBEX.Video;

public delegate void LogMessageHandler(string message);
