using Npgsql;

namespace RepGestionBase
{
    /// <summary>
    /// Runs SQL statements on one PostgreSQL database.
    /// </summary>
    public class ContexteReplicateur
    {
        private readonly string chaineConnexion;

        /// <summary>
        /// Makes a context for the database that the Npgsql connection string names.
        /// </summary>
        public ContexteReplicateur(string chaineConnexion)
        {
            this.chaineConnexion = chaineConnexion;
        }

        /// <summary>
        /// Runs the statement on the database. An error from PostgreSQL is thrown to the caller.
        /// </summary>
        public void SQLExecute(string sql)
        {
            using var connexion = new NpgsqlConnection(chaineConnexion);
            connexion.Open();
            using var commande = new NpgsqlCommand(sql, connexion);
            commande.ExecuteNonQuery();
        }
    }
}
