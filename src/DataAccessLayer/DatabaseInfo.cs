namespace DataAccessLayer
{
    /// <summary>
    /// Where a SQL Server database is and how to log in to it.
    /// </summary>
    public class DatabaseInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public bool WindowsAuthentication { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
