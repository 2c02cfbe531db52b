/*
 * Settings shapes for one saved database connection: a favourite holds its server and database
 * parts, and the server holds its authentication details.
 */
namespace ZENSANIA.DataTransfer.DTO.Launcher;

/// <summary>A saved database connection of the LB launcher's settings file.</summary>
public class ConnectionFavourite
{
    public Guid FavouriteId { get; set; }

    public string? Description { get; set; }

    public SqlServer? SqlServer { get; set; }

    public Database? Database { get; set; }

    /// <summary>
    /// Defaults to false when the setting is absent.
    /// </summary>
    public bool DoNotTrustCertificate { get; set; }
}

public class SqlServer
{
    public string ServerName { get; set; } = "";

    public string? Instance { get; set; }

    public int SqlExecutionTimeout { get; set; }

    public SqlAuthentication? Authentication { get; set; }
}

public class SqlAuthentication
{
    public bool IntegratedSecurity { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }
}

public class Database
{
    public string? DatabaseName { get; set; }
}
