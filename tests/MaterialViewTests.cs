/*
 * Tests the showroom views against throwaway PostgreSQL databases. VuesShowroom builds one
 * database with the showroom data and runs traitement on it once. xUnit hands that single instance
 * to every MaterialViewTests test through IClassFixture, so those tests only read the views and
 * must not change the data. Each read comes back as rows of values joined by '|' and is compared
 * in order. The second-run test and the missing-tables test each make their own database, leaving
 * the shared one as built.
 */
using Npgsql;
using RepGestionBase;
using Xunit;

namespace norteRo.Utilitaire.Tests
{
    /// <summary>
    /// One showroom database on which traitement has run once, shared by the tests that read it.
    /// </summary>
    public class VuesShowroom
    {
        /// <summary>
        /// The initializer runs before the constructor body, so the database and its rows exist
        /// when traitement runs.
        /// </summary>
        public string Chaine { get; } = BaseShowroom.Creer(true);

        public VuesShowroom()
        {
            MaterialView.traitement(new ContexteReplicateur(Chaine));
        }
    }

    /// <summary>
    /// Runs traitement as the example does and reads the figures back from the views.
    /// </summary>
    public class MaterialViewTests : IClassFixture<VuesShowroom>
    {
        private readonly string chaine;

        /// <summary>
        /// Receives the one shared fixture, so every test here reads the same views.
        /// </summary>
        public MaterialViewTests(VuesShowroom vues)
        {
            chaine = vues.Chaine;
        }

        [Fact]
        public void CommandeNCdeLeavesOutCancelledQuarantinedAndOtherSeasonLines()
        {
            // Order 1: 5 + 3 of reference 11 and 2 of reference 12; 100 cancelled, 7 quarantined, 9 of season 20.
            Assert.Equal(["100|1|1|1|2|10", "200|1|2|1|1|4"], BaseShowroom.Lire(chaine,
                "SELECT no_marque, no_collection, no_magasin, no_classification, countref, qt_cde FROM _view_showroom_commande_N_Cde ORDER BY no_marque"));
        }

        [Fact]
        public void CommandeNLivLeavesOutFlagType63()
        {
            // 8 + 4 + 5 delivered; the 50 under flag_type 63 left out.
            Assert.Equal(["100|1|1|17", "200|2|1|6"], BaseShowroom.Lire(chaine,
                "SELECT no_marque, no_magasin, no_classification, qt_liv FROM _view_showroom_commande_N_Liv ORDER BY no_marque"));
        }

        [Fact]
        public void HierarchieStockRollsBackToAnalysedatefin()
        {
            // Article 111: 10 + 3 sold - 5 received - 1 moved out after 31 March = 7, valued 20 + 6 - 10 - 2 = 14;
            // article 121: 4 valued 12; article 112, stock 0, left out with its receipt.
            Assert.Equal(["100|1|1|11|26", "200|2|1|6|30"], BaseShowroom.Lire(chaine,
                "SELECT no_marque, no_magasin, no_classification, stock, pastock FROM _view_showroom_Hierarchie_stock ORDER BY no_marque"));
        }

        [Fact]
        public void HierarchieLivLeavesOutReceiptsFromTheNextCollection()
        {
            // The 1 received on collection 2's date_debut left out.
            Assert.Equal(["100|1|1|6", "200|2|1|4"], BaseShowroom.Lire(chaine,
                "SELECT no_marque, no_magasin, no_classification, recus FROM _view_showroom_Hierarchie_liv ORDER BY no_marque"));
        }

        [Fact]
        public void HierarchieVteCountsSalesUpToAnalysedatefin()
        {
            // The 2 sold on 31 March counted, the 3 sold on 10 April left out.
            Assert.Equal(["100|1|1|2|4", "200|2|1|1|5"], BaseShowroom.Lire(chaine,
                "SELECT no_marque, no_magasin, no_classification, qt_vte, pavte FROM _view_showroom_Hierarchie_vte ORDER BY no_marque"));
        }

        [Fact]
        public void VteTailleShowsSizesWithoutSaleAsZero()
        {
            // Brand 100 shows size M, available for reference 11 but never sold, as 0 beside size
            // S with the 2 sold on 31 March. Brand 200 has only size S.
            Assert.Equal(["100|1|2|M|0", "100|1|2|S|2", "200|2|2|S|1"], BaseShowroom.Lire(chaine,
                "SELECT no_marque, no_magasin, no_classification, taille, qte FROM _view_showroom_vte_taille ORDER BY no_marque, taille"));
        }

        [Fact]
        public void EachViewHasItsUniqueIndex()
        {
            // The LIKE pattern escapes each underscore so it matches literally. The expected names
            // are all lower case. The check passes only if each of the six views has exactly one
            // unique index, named after it, and no other matching table has one.
            Assert.Equal(["index_view_showroom_commande_n_cde|_view_showroom_commande_n_cde",
                "index_view_showroom_commande_n_liv|_view_showroom_commande_n_liv",
                "index_view_showroom_hierarchie_liv|_view_showroom_hierarchie_liv",
                "index_view_showroom_hierarchie_stock|_view_showroom_hierarchie_stock",
                "index_view_showroom_hierarchie_vte|_view_showroom_hierarchie_vte",
                "index_view_showroom_vte_taille|_view_showroom_vte_taille"], BaseShowroom.Lire(chaine,
                "SELECT x.relname, t.relname FROM pg_index i JOIN pg_class x ON x.oid = i.indexrelid JOIN pg_class t ON t.oid = i.indrelid WHERE i.indisunique AND t.relname LIKE $1 ORDER BY 1",
                "\\_view\\_showroom%"));
        }

        [Fact]
        public void SecondRunShowsANewSale()
        {
            // Uses a database of its own because it adds a sale, which the shared views must not
            // see.
            var autre = BaseShowroom.Creer(true);
            MaterialView.traitement(new ContexteReplicateur(autre));
            // Adds 2 more units of article 211, so the second run should give 1 + 2 = 3 sold and a
            // pavte of 5 + 10 = 15.
            BaseShowroom.Inserer(autre, "detvte", [3, 211, 2, 5, 2, new DateOnly(2026, 3, 1)]);
            MaterialView.traitement(new ContexteReplicateur(autre));
            Assert.Equal(["200|2|1|3|15"], BaseShowroom.Lire(autre,
                "SELECT no_marque, no_magasin, no_classification, qt_vte, pavte FROM _view_showroom_Hierarchie_vte WHERE no_marque = $1", 200));
        }

        [Fact]
        public void TraitementThrowsWithoutTheTables()
        {
            // Creer(false) makes an empty database, so traitement finds no tables and the
            // PostgresException from the server reaches the test.
            Assert.Throws<PostgresException>(() => MaterialView.traitement(new ContexteReplicateur(BaseShowroom.Creer(false))));
        }
    }
}
