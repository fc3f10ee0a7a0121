using System;
using System.IO;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class InfoLog
    {
        // Appends one line to the log in the plug-in's temp folder; addTime puts the time in front.
        public static void Write(string msg, bool addTime)
        {
            Directory.CreateDirectory(Program.tempPath);
            File.AppendAllText(Path.Combine(Program.tempPath, "JalnoVia.log"),
                (addTime ? DateTime.Now + " " : "") + msg + Environment.NewLine);
        }
    }
}
