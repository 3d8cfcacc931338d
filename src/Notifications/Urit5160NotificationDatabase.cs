/*
 * Adapts the gateway DatabaseManager to IClientNotificationsDatabase, so the notification
 * component takes its SQLite connections from it. A null manager is rejected at construction, and
 * every GetConnection call is passed straight through.
 */
using System;
using System.Data.SQLite;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.Core.Data;

namespace Urit5160.Notifications
{
    internal sealed class Urit5160NotificationDatabase : IClientNotificationsDatabase
    {
        private readonly DatabaseManager _databaseManager;

        public Urit5160NotificationDatabase(DatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        public SQLiteConnection GetConnection()
        {
            return _databaseManager.GetConnection();
        }
    }
}
