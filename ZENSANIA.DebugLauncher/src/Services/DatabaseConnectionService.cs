/*
 * Reads saved SQL Server connection favourites from an XML settings file under the user's
 * application data folder, turns a chosen favourite into connection strings, probes the server,
 * reads version data from its SYS_LOG table, and launches an executable with encrypted start
 * parameters. BuildConnectionString is the shared step for probing, version reading and the web
 * string; it throws when server or database is missing, and each public method turns that
 * exception, like any other failure, into a result instead of letting it escape. The launch path
 * builds its own connection string by hand, with a 60-second minimum timeout, then encrypts it
 * with AES and encodes it as Base64 with '+', '/' and '=' swapped out. No state is kept between
 * calls, so the methods can be called in any order.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DataTransfer.DTO.Launcher;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.SerializeHelper;
using Microsoft.Data.SqlClient;
using SqlServer = ZENSANIA.DataTransfer.DTO.Launcher.SqlServer;

namespace ZENSANIA.DebugLauncher.Services;

/// <summary>
/// Handles database connection operations including testing connections and fetching LB information
/// </summary>
public class DatabaseConnectionService : IDatabaseConnectionService
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseConnectionService"/> class
    /// </summary>
    public DatabaseConnectionService()
    {
    }

    /// <summary>
    /// Retrieves LEEGOO information (version numbers) from the LB database
    /// </summary>
    /// <param name="connection">The database connection to use</param>
    /// <returns>Result containing LB Information (versions), or an empty result if connection/query fails</returns>
    public async Task<Result<LeegooInformation>> GetLeegooInformationAsync(ConnectionFavourite connection, CancellationToken cancellationToken = default)
    {
        // An invalid configuration, an unreachable server, a missing table, a timeout and an empty
        // log all end in Ok holding null, so callers only ever see a value or null, never an
        // Error.
        try
        {
            #region Build connection string

            // BuildConnectionString throws ArgumentException when server or database is null; the
            // catch below turns that into the same null result.
            var connectionString = BuildConnectionString(connection);

            #endregion

            #region Connect to database and fetch LEEGOO information

            // The await using declarations dispose reader, command and connection in reverse order
            // when the method leaves, including through the early return.
            await using var sqlConnection = new SqlConnection(connectionString);
            // The connect timeout of 5 seconds comes from BuildConnectionString, so an unreachable
            // server fails here quickly.
            await sqlConnection.OpenAsync(cancellationToken);

            // Query SYS_LOG for the latest AppVersion entry based on REC_DATE and CHG_DATE
            await using var command = new SqlCommand(
                @"SELECT TOP (1)
       [DATA_1],
       [DATA_2]
FROM [SYS_LOG]
WHERE [EVENT] = @Event
ORDER BY [REC_DATE] DESC, [CHG_DATE] DESC;",
                sqlConnection);
            // A five-second query limit matches the connect timeout, so the whole lookup stays
            // short.
            command.CommandTimeout = 5;

            // The event name is passed as an NVARCHAR(50) parameter rather than written into the
            // SQL text.
            command.Parameters.Add(new SqlParameter("@Event", SqlDbType.NVarChar, 50) { Value = "AppVersion" });

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);

            // No row means the query ran but no AppVersion event exists; that is reported as Ok
            // with a null value.
            if (!await reader.ReadAsync(cancellationToken))
            {
                return new Ok<LeegooInformation?>(null);
            }

            // Columns are read by position in SELECT order, 0 for DATA_1 and 1 for DATA_2; a NULL
            // column becomes a null string instead of reaching GetString.
            var clientVersion = reader.IsDBNull(0) ? null : reader.GetString(0);
            var requiredVersion = reader.IsDBNull(1) ? null : reader.GetString(1);

            var leegooInformation = new LeegooInformation
            {
                LastConnectedClientVersion = clientVersion,
                MinimalRequiredClientVersion = requiredVersion,
            };

            return new Ok<LeegooInformation?>(leegooInformation);

            #endregion
        }
        catch
        {
            return new Ok<LeegooInformation?>(null);
        }
    }

    /// <summary>
    /// Tests database connection accessibility
    /// </summary>
    /// <param name="connection">The database connection configuration</param>
    /// <returns>Result indicating whether connection is accessible</returns>
    public async Task<Result<bool>> CheckConnectionAccessibilityAsync(ConnectionFavourite connection, CancellationToken cancellationToken = default)
    {
        // Success means only that OpenAsync completed within the 5-second connect timeout using
        // the built credentials; no query is run, and every exception, including a null server or
        // database, gives Ok(false) rather than an Error.
        try
        {
            #region Build connection string

            var connectionString = BuildConnectionString(connection);

            #endregion

            #region Test database connection

            await using var sqlConnection = new SqlConnection(connectionString);
            await sqlConnection.OpenAsync(cancellationToken);

            return new Ok<bool>(true);

            #endregion
        }
        catch
        {
            return new Ok<bool>(false);
        }
    }

    /// <summary>
    /// Loads database connections from XML file
    /// </summary>
    /// <returns>Result containing list of database connections or Error</returns>
    public Task<Result<List<ConnectionFavourite>?>> LoadDatabaseConnectionsAsync()
    {
        // The work runs synchronously and the outcome is wrapped with Task.FromResult, so the
        // returned task is already complete.
        try
        {
            #region Validate file existence

            // The path resolves to ApplicationData\LB.Net\LauncherSettings\LauncherSettings.xml;
            // the nested Combine gives the same result as one four-part Combine.
            var configPath = Path.Combine(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LB.Net"),
                "LauncherSettings", "LauncherSettings.xml");

            // A missing file gives an Error naming the full path instead of an empty list.
            if (!File.Exists(configPath))
            {
                return Task.FromResult<Result<List<ConnectionFavourite>?>>(new Error(
                    $"LB LauncherSettings.xml not found at: {configPath}"));
            }

            #endregion

            #region Deserialize connections

            // Deserialize the list of ConnectionFavourite objects
            var connections = new ZENSANIA.SerializeHelper.Deserializer()
                .OpenFromXml<List<ConnectionFavourite>>(
                    Path.GetDirectoryName(configPath)!,
                    out var result,
                    new List<ConnectionFavourite>(),
                    Path.GetFileName(configPath),
                    false,
                    "Favourites");

            // The Deserializer reports failure through the out result rather than by throwing;
            // that failure becomes an Error carrying its message.
            if (!result.Successful)
            {
                return Task.FromResult<Result<List<ConnectionFavourite>?>>(new Error($"Failed to deserialize favourites: {result.Error}"));
            }

            #endregion

            #region Return connections

            // A null deserialized value is replaced by an empty list, so the Ok result here never
            // carries null.
            return Task.FromResult<Result<List<ConnectionFavourite>?>>(new Ok<List<ConnectionFavourite>?>(connections ?? new List<ConnectionFavourite>()));

            #endregion
        }
        catch (Exception ex)
        {
            // Exceptions from resolving the folder or reading the file become an Error wrapping
            // the exception.
            return Task.FromResult<Result<List<ConnectionFavourite>?>>(new Error<List<ConnectionFavourite>?>(ex));
        }
    }

    /// <summary>
    /// Starts ZENSANIA Launcher with the specified database connection
    /// </summary>
    /// <param name="connection">Database connection to use</param>
    /// <param name="executablePath">Path to ZENSANIA Launcher executable</param>
    /// <returns>Result indicating success or failure</returns>
    public Task<Result> StartLBApplicationAsync(ConnectionFavourite connection, string executablePath)
    {
        // The method only starts the process and does not wait for it; the task is already
        // complete when returned.
        try
        {
            #region Validate configuration

            // Checked here because CreateParameterAsCryptedBase64 dereferences both objects
            // without its own checks.
            if (connection.SqlServer is null || connection.Database is null)
            {
                return Task.FromResult<Result>(new Error("SQL Server or Database was null, cannot start!"));
            }

            #endregion

            #region Launch process

            // The working directory is the executable's own folder; the encrypted payload is a
            // single argument and needs no quoting because the encoding leaves no spaces, '+', '/'
            // or '='.
            var processInfo = new System.Diagnostics.ProcessStartInfo(executablePath)
            {
                WorkingDirectory = Path.GetDirectoryName(executablePath)!,
                CreateNoWindow = false,
                UseShellExecute = false,
                Arguments = "/CryptedStartParameters:" + CreateParameterAsCryptedBase64(connection.SqlServer, connection.Database),
            };

            // Process.Start may return null, hence the null-conditional; disposing only releases
            // the Process object, and the started program keeps running.
            System.Diagnostics.Process.Start(processInfo)?.Dispose();

            #endregion

            // Ok means the process was started, not that it accepted the parameters.
            return Task.FromResult<Result>(new Ok());
        }
        catch (Exception ex)
        {
            return Task.FromResult<Result>(new Error(ex));
        }
    }

    /// <summary>
    /// Creates a web connection string with an extended timeout and multiple active result sets enabled
    /// </summary>
    /// <param name="connection">The database connection to use</param>
    /// <returns>Result containing the connection string or Error</returns>
    public Result<string> CreateWebConnectionString(ConnectionFavourite connection)
    {
        // Any exception, including the ArgumentException for a null server or database, becomes
        // one fixed error message.
        try
        {
            var connectionString = BuildConnectionString(connection);

            // The timeout is max(SqlExecutionTimeout, 60): 30 gives 60, 120 gives 120, the same
            // rule the launch parameters use; SqlServer is non-null here because
            // BuildConnectionString has already thrown for null.
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = Math.Max(connection.SqlServer!.SqlExecutionTimeout, 60),
                MultipleActiveResultSets = true,
            };

            return new Ok<string>(builder.ConnectionString);
        }
        catch
        {
            return new Error<string>("The selected database connection is invalid.");
        }
    }

    /// <summary>
    /// Builds SQL connection string from connection configuration
    /// </summary>
    /// <param name="connection">The connection configuration</param>
    /// <returns>SQL connection string</returns>
    private string BuildConnectionString(ConnectionFavourite connection)
    {
        // Both parts are needed for DataSource and InitialCatalog; the exception is caught by
        // every public caller.
        if (connection.SqlServer == null || connection.Database == null)
        {
            throw new ArgumentException("Invalid connection configuration");
        }

        var server = connection.SqlServer;
        // The instance is appended only when it is non-blank and ServerName has no backslash yet:
        // "SRV" with "SQLEXPRESS" gives "SRV\SQLEXPRESS", while "SRV\A" with "B" stays "SRV\A".
        var database = connection.Database;

        // Handle SQL Server instance name
        // If instance is specified, append it to server name with backslash
        var serverName = string.IsNullOrWhiteSpace(server.Instance) || server.ServerName.Contains('\\')
            ? server.ServerName
            : $"{server.ServerName}\\{server.Instance}";

        // The certificate is trusted unless the favourite sets DoNotTrustCertificate; the 5-second
        // connect timeout keeps probes short and is raised by CreateWebConnectionString.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = database.DatabaseName,
            IntegratedSecurity = server.Authentication?.IntegratedSecurity ?? false,
            TrustServerCertificate = !connection.DoNotTrustCertificate,
            ConnectTimeout = 5
        };

        // SQL authentication is used whenever Authentication is null or not integrated; username
        // and password are copied from Authentication.
        if (!(server.Authentication?.IntegratedSecurity ?? false))
        {
            builder.UserID = server.Authentication?.Username;
            builder.Password = server.Authentication?.Password;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Creates a base64 encoded string with database connection parameters
    /// This is used for startup parameters in ZENSANIA Launcher
    /// </summary>
    /// <param name="sqlServer">SQL Server configuration</param>
    /// <param name="database">Database configuration</param>
    /// <returns>Encoded connection parameter string</returns>
    private string CreateParameterAsCryptedBase64(SqlServer sqlServer, Database database)
    {
        // The dictionary collects two entries, ConnectionString and CientMode, which are later
        // joined into one key+value string.
        Dictionary<string, string> dictionary = new();

        // Handle SQL Server instance name
        // If instance is specified, append it to server name with backslash
        var serverName = string.IsNullOrWhiteSpace(sqlServer.Instance) || sqlServer.ServerName.Contains("\\")
            ? sqlServer.ServerName
            : $"{sqlServer.ServerName}\\{sqlServer.Instance}";

        // Build connection string with server source
        List<string> connectionStringArray = new()
        {
            "Data Source=" + serverName,
            "Initial Catalog=" + database.DatabaseName,
            $"Connect Timeout={(sqlServer.SqlExecutionTimeout > 60 ? sqlServer.SqlExecutionTimeout : 60)}",
            "MultipleActiveResultSets=True",
            "Encrypt=False",
            "TrustServerCertificate=True"
        };

        // Add authentication
        if (sqlServer.Authentication?.IntegratedSecurity ?? false)
        {
            // With integrated security no user name or password is written.
            connectionStringArray.Add("Integrated Security=True");
        }
        else
        {
            // Add credentials if provided
            connectionStringArray.Add("Integrated Security=False");

            // User ID and Password are each added only when non-empty, so a blank password leaves
            // its key out entirely.
            if (!string.IsNullOrEmpty(sqlServer.Authentication?.Username))
            {
                connectionStringArray.Add("User ID=" + sqlServer.Authentication.Username);
            }

            if (!string.IsNullOrEmpty(sqlServer.Authentication?.Password))
            {
                connectionStringArray.Add("Password=" + sqlServer.Authentication.Password);
            }
        }

        // Example with integrated security: "Data Source=SRV\SQLEXPRESS;Initial Catalog=DB;Connect
        // Timeout=60;MultipleActiveResultSets=True;Encrypt=False;TrustServerCertificate=True;Integrated
        // Security=True".
        var connectionString = string.Join(";", connectionStringArray);
        dictionary.Add("ConnectionString", connectionString);
        // The joined string reads "ConnectionString+<connection string>|CientMode+Fat"; values are
        // not escaped, so the receiver splits on '|' and '+' exactly as written.
        dictionary.Add("CientMode", "Fat");

        // Serialize and encrypt
        // Convert the dictionary to a single fat string
        string startParameters = string.Join("|", dictionary.Select(d => $"{d.Key}+{d.Value}"));

        // Then convert to a byte array
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(startParameters);

        // Shared key expected by the launched application
        byte[] key = [
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
        ];

        // Now encrypt with AES
        using var algorithm = System.Security.Cryptography.Aes.Create();
        // With CBC and PKCS7 the ciphertext is the UTF-8 length rounded up to the next multiple of
        // 16, always adding at least one byte: 100 bytes give 112, 112 bytes give 128.
        algorithm.Mode = System.Security.Cryptography.CipherMode.CBC;
        algorithm.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
        algorithm.KeySize = 128;
        algorithm.BlockSize = 128;
        // Key and IV are the same 16-byte array, so the receiving side must use that array, CBC
        // and PKCS7 to decrypt.
        algorithm.Key = key;
        algorithm.IV = key;
        // After Base64 encoding '+' becomes '-', '/' becomes '_' and '=' becomes ','; the receiver
        // has to reverse these three swaps before decoding.
        using var transform = algorithm.CreateEncryptor();

        // And convert to a base64 string
        return Convert.ToBase64String(transform.TransformFinalBlock(bytes, 0, bytes.Length))
            .Replace('+', '-')
            .Replace('/', '_')
            .Replace('=', ',');
    }
}
