/*
 * Declares a log that can be written, read back, deleted, closed and reopened.
 */
namespace ZENTATRO.HitCall.Data
{
    public interface ILogger
    {
        void WriteLog(string message);
 
        string ReadLog();
        void DeleteLog();
 
        void CloseLog();
        void OpenLog();
    }
}
