/*
 * Lists the database engines; numbering starts at 1, so the default value 0 names none of them.
 */
namespace DigitalRuby.IPBanProShared
{
    public enum DatabaseType
    {
        SqlServer = 1,
        PostgreSql,
        MySql,
        Sqlite
    }
}
