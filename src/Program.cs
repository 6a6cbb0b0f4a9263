/*
 * Entry point that runs QvSSASServer with the first two arguments when at least two are given, and
 * logs any exception from Run instead of rethrowing it.
 */
using System;


namespace SSASConnector {
    static class Program {
        [STAThread]
        private static void Main(string[] args) {
            if (args != null && args.Length >= 2) {
                QvSSASServer server = new QvSSASServer();

                QlikHelper.QlikLog("Server: " + args[0] + ", " + args[1]);
                try {
                    server.Run(args[0], args[1]);
                } catch (Exception ex) {
                    QlikHelper.QlikLog("Program error " + ex.Message);
                }
            }
        }
    }
}
