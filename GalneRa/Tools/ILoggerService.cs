/*
 * Logging contract with five severity levels, where Error and Fatal also accept an exception with
 * an optional message.
 */
using System;

namespace GalneRa.Tools
{
    public interface ILoggerService
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(Exception ex, string message = null);
        void Fatal(string message);
        void Fatal(Exception ex, string message = null);
    }
}
