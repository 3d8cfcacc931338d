using System.Data.SQLite;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// База, в которой хранятся полученные уведомления.
    /// </summary>
    public interface IClientNotificationsDatabase
    {
        SQLiteConnection GetConnection();
    }
}
