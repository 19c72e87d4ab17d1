// Stand-in for the agent's SQLite wrapper library, over sqlite-net.
namespace Torritix.Remediation.SQLiteWrapper.Interfaces
{
    using System.Collections.Generic;
    using SQLite;

    public interface ISQLiteDbMgr
    {
        bool IntegrityCheck();
        void CloseDb();
        void CreateTable<T>();
        List<SQLiteConnection.ColumnInfo> GetTableInfo(string tableName);
        bool UpdateOrInsert(object obj);
        int DeleteAll<T>();
    }

    public interface ISQLiteDbMgrFactory
    {
        ISQLiteDbMgr CreateInstance(string folder, string name);
    }
}

namespace Torritix.Remediation.SQLiteWrapper.Implementations
{
    using System.Collections.Generic;
    using System.IO;
    using SQLite;
    using Torritix.Remediation.SQLiteWrapper.Interfaces;

    public sealed class SQLiteDbMgrFactory : ISQLiteDbMgrFactory
    {
        public ISQLiteDbMgr CreateInstance(string folder, string name) =>
            new SQLiteDbMgr(Path.Combine(folder, name + ".sqlite"));
    }

    public sealed class SQLiteDbMgr(string path) : ISQLiteDbMgr
    {
        private readonly SQLiteConnection _connection = new SQLiteConnection(path);

        public bool IntegrityCheck()
        {
            try
            {
                return _connection.ExecuteScalar<string>("PRAGMA integrity_check") == "ok";
            }
            catch (SQLiteException)
            {
                return false;
            }
        }

        public void CloseDb() => _connection.Close();

        public void CreateTable<T>() => _connection.CreateTable(typeof(T));

        public List<SQLiteConnection.ColumnInfo> GetTableInfo(string tableName) => _connection.GetTableInfo(tableName);

        public bool UpdateOrInsert(object obj) => _connection.InsertOrReplace(obj) > 0;

        public int DeleteAll<T>() => _connection.DeleteAll(_connection.GetMapping(typeof(T)));
    }
}
