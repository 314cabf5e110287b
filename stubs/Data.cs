// Stand-in: a small replacement for the configuration and data-access classes of the host's libraries, which are
// not had here. Written from the adapter's calls alone; the configuration database is SQLite through
// Microsoft.Data.Sqlite.
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Gemstone.Configuration
{
    /// <summary>
    /// Holds the configuration database's connection string, which the host sets.
    /// </summary>
    public class Settings
    {
        public static Settings Instance { get; } = new();

        public string ConnectionString { get; set; } = string.Empty;
    }
}

namespace Gemstone.Data
{
    /// <summary>
    /// An open connection to the configuration database.
    /// </summary>
    public class AdoDataConnection : IDisposable
    {
        public AdoDataConnection(Configuration.Settings settings)
        {
            SqliteConnection connection = new(settings.ConnectionString);
            connection.Open();
            Connection = connection;
        }

        public IDbConnection Connection { get; }

        /// <summary>
        /// Turns the format's {0}, {1}, ... into the named parameters @ plus the name given for each.
        /// </summary>
        public string ParameterizedQueryString(string format, params string[] parameterNames)
        {
            return string.Format(format, parameterNames.Select(name => (object)$"@{name}").ToArray());
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}

namespace Gemstone.Data.DataExtensions
{
    public static class DataExtensions
    {
        public static object ExecuteScalar(this IDbConnection connection, int timeout, string sql, params object[] values)
        {
            using IDbCommand command = CreateCommand(connection, timeout, sql, values);
            return command.ExecuteScalar();
        }

        public static DataTable RetrieveData(this IDbConnection connection, int timeout, string sql, params object[] values)
        {
            using IDbCommand command = CreateCommand(connection, timeout, sql, values);
            using IDataReader reader = command.ExecuteReader();
            DataTable table = new();
            table.Load(reader);
            return table;
        }

        public static T ConvertField<T>(this DataRow row, string field)
        {
            object value = row[field];
            return value is DBNull ? default : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static T? ConvertNullableField<T>(this DataRow row, string field) where T : struct
        {
            object value = row[field];
            return value is DBNull ? null : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        // SQLite keeps GUIDs as text.
        public static Guid ConvertGuidField(this DataRow row, string field)
        {
            return row[field] switch
            {
                Guid guid => guid,
                DBNull => Guid.Empty,
                object value => Guid.Parse(value.ToString())
            };
        }

        // Binds the values in order to the query's parameters, in the order they first appear.
        private static IDbCommand CreateCommand(IDbConnection connection, int timeout, string sql, object[] values)
        {
            IDbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = timeout;

            string[] names = Regex.Matches(sql, @"@\w+").Select(match => match.Value).Distinct().ToArray();

            for (int i = 0; i < values.Length; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = names[i];
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }
    }
}
