using Npgsql;
using RepGestionBase;

namespace norteRo.Utilitaire.Tests
{
    /// <summary>
    /// Makes fresh databases on the server that MATERIALVIEW_TEST_CONNECTION names, from
    /// src/schema.sql and a small showroom: brand 100 in store 1 and brand 200 in store 2, both in
    /// collection 1, with rows that each view must leave out.
    /// </summary>
    public static class BaseShowroom
    {
        /// <summary>
        /// Creates a database and, when asked, loads the tables and the showroom into it; returns its connection string.
        /// </summary>
        public static string Creer(bool avecDonnees)
        {
            var serveur = Environment.GetEnvironmentVariable("MATERIALVIEW_TEST_CONNECTION")
                ?? throw new InvalidOperationException("MATERIALVIEW_TEST_CONNECTION is not set: run ./test.sh");
            var nom = "showroom_" + Guid.NewGuid().ToString("N");
            new ContexteReplicateur(serveur).SQLExecute("CREATE DATABASE " + nom);
            var chaine = new NpgsqlConnectionStringBuilder(serveur) { Database = nom }.ToString();
            if (!avecDonnees)
            {
                return chaine;
            }
            new ContexteReplicateur(chaine).SQLExecute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            Inserer(chaine, "collection", [1, 10, Date(1, 1), Date(2, 1), Date(3, 31)], [2, 20, Date(7, 1), Date(8, 1), Date(9, 30)]);
            Inserer(chaine, "classification", [1, DBNull.Value, 1], [2, 1, 2]);
            Inserer(chaine, "modele", [1, 100, 2], [2, 200, 2]);
            // 13 is quarantined, 14 belongs to another season.
            Inserer(chaine, "critmod", [11, 1, 10, 0], [12, 1, 10, 0], [13, 1, 10, 1], [14, 1, 20, 0], [21, 2, 10, 0]);
            Inserer(chaine, "libtaille", [1, "S"], [2, "M"]);
            Inserer(chaine, "dispotaille", [11, 1], [11, 2], [12, 1], [21, 1]);
            // 112 has no stock.
            Inserer(chaine, "article", [111, 11, 1, 1, 10, 2], [112, 11, 2, 1, 0, 2], [121, 12, 1, 1, 4, 3], [211, 21, 1, 2, 6, 5]);
            // Order 2 is cancelled.
            Inserer(chaine, "entcde", [1, 1, 1, 0, false, 2], [2, 1, 1, 0, true, 2], [3, 1, 2, 0, false, 2]);
            Inserer(chaine, "ligcde", [1, 11, 5], [1, 11, 3], [1, 12, 2], [1, 13, 7], [1, 14, 9], [2, 11, 100], [3, 21, 4]);
            // Header 2 has flag_type 63; header 4 is received after analysedatefin.
            Inserer(chaine, "entmvt", [1, 1, 1, 0, false, 2, 1, Date(2, 10)], [2, 1, 1, 0, false, 2, 63, Date(2, 10)],
                [3, 1, 2, 0, false, 2, 1, Date(2, 10)], [4, 1, 1, 0, false, 2, 1, Date(4, 15)]);
            Inserer(chaine, "ligmvt", [1, 1, 11, 8], [2, 2, 11, 50], [3, 3, 21, 6], [4, 4, 11, 5], [5, 1, 12, 4]);
            Inserer(chaine, "detmvt", [4, 111, 5, 2], [4, 112, 2, 2]);
            // A sale after analysedatefin, one on it, one inside the window.
            Inserer(chaine, "detvte", [1, 111, 3, 2, 2, Date(4, 10)], [2, 111, 2, 2, 2, Date(3, 31)], [3, 211, 1, 5, 2, Date(2, 15)]);
            // Movement 2 is dated on collection 2's date_debut, so after analysedatefin too.
            Inserer(chaine, "mvtmagasin", [1, 128, Date(2, 20), false, 2], [2, 128, Date(7, 1), false, 2]);
            Inserer(chaine, "mvtlig", [1, 1], [2, 2]);
            Inserer(chaine, "mvtdet", [1, 111, 6, 2, 128, Date(2, 20)], [1, 211, 4, 5, 128, Date(2, 20)], [2, 111, 1, 2, 128, Date(7, 1)]);
            return chaine;
        }

        /// <summary>
        /// Inserts each row into the table, every value as a parameter.
        /// </summary>
        public static void Inserer(string chaine, string table, params object[][] lignes)
        {
            foreach (var ligne in lignes)
            {
                Lire(chaine, $"INSERT INTO {table} VALUES ({string.Join(", ", ligne.Select((_, i) => "$" + (i + 1)))})", ligne);
            }
        }

        /// <summary>
        /// Runs the statement with the values as parameters; returns its rows, each as its values joined by '|'.
        /// </summary>
        public static string[] Lire(string chaine, string sql, params object[] valeurs)
        {
            using var connexion = new NpgsqlConnection(chaine);
            connexion.Open();
            using var commande = new NpgsqlCommand(sql, connexion);
            commande.Parameters.AddRange(valeurs.Select(valeur => new NpgsqlParameter { Value = valeur }).ToArray());
            using var lecteur = commande.ExecuteReader();
            var lignes = new List<string>();
            while (lecteur.Read())
            {
                lignes.Add(string.Join("|", Enumerable.Range(0, lecteur.FieldCount).Select(lecteur.GetValue)));
            }
            return lignes.ToArray();
        }

        private static DateOnly Date(int mois, int jour)
        {
            return new DateOnly(2026, mois, jour);
        }
    }
}
