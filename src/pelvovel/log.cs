/*
 * Short aliases for the Lanralin Logger: I, E, W and V are reassignable delegates for info, error,
 * warning and verbose formatted messages, and X logs an exception.
 */
using Lanralin;
using System;

namespace pelvovel {
    public static class log {

        public delegate void LoggerDelegate(string fmt, params  object[] args);

        public static LoggerDelegate I = Logger.WriteInfo;
        public static LoggerDelegate E = Logger.WriteError;
        public static LoggerDelegate W = Logger.WriteWarning;
        public static LoggerDelegate V = Logger.WriteVerbose;

        public static void X(Exception x) {
            Logger.WriteException(x);
        }


    }
}
