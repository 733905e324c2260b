// Stand-in for the updater that Constants.UPDATER_EXE names; not the real updater. The build puts
// it beside OneTouch.exe. It updates nothing: it only records, in OneTouchUpdater.log beside
// itself, that it was started.
using System;
using System.IO;

namespace OneTouchUpdater
{
    public static class Program
    {
        public static void Main()
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OneTouchUpdater.log");
            File.AppendAllText(log, string.Format("{0:u} updater started{1}", DateTime.Now, Environment.NewLine));
        }
    }
}
