/*
 * Builds and refreshes six PostgreSQL materialized views that total orders, deliveries, stock,
 * receipts and sales per collection, brand, store and classification. A single static method sends
 * every statement through the context's SQLExecute, in fixed triples: create the view if absent,
 * create a unique index on its grouping key, then refresh it. Because of IF NOT EXISTS, an
 * existing view keeps the definition it was created with, and only the refresh re-runs its query
 * against current data. Most views keep only validated (maj = 2), non-cancelled, non-quarantined
 * rows whose model season equals the collection's season.
 */
using RepGestionBase;

namespace norteRo.Utilitaire
{
    public class MaterialView
    {
        /// <summary>
        /// No view reads another, so the triples could run in any order, but inside a triple the
        /// view must exist before its index and refresh.
        /// </summary>
        public static void traitement(ContexteReplicateur ctx)
        {
            // Counts distinct models and sums ordered quantity. The WHERE tests on c and e reject
            // NULLs, so rows unmatched by those LEFT JOINs drop out. Grouping on
            // no_classificationlien rolls each classification up to its linked one. Example: two
            // order lines for the same no_critmod with quantities 3 and 5 give countref 1 and
            // qt_cde 8.
            ctx.SQLExecute("CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_commande_N_Cde AS SELECT COALESCE(count(distinct l.no_critmod), 0) as countref, COALESCE( sum(l.qt_cde) ,0) as qt_cde, m.no_marque, e.no_collection, no_classificationlien as no_classification, e.no_magasin\r\n FROM ligcde as l\r\n LEFT JOIN entcde as e USING (no_entcde)\r\n LEFT JOIN collection as co USING(no_collection)\r\n LEFT JOIN critmod as c USING (no_critmod)\r\n LEFT JOIN modele as m USING (no_modele)\r\n LEFT JOIN classification as cl USING(no_classification)\r\n WHERE c.quarantaine = 0 and e.quarantaine = 0 and not e.annulation and e.maj = 2 and c.no_saison = co.no_saison\r\n GROUP BY m.no_marque, e.no_collection, e.no_magasin, cl.no_classificationlien");
            // The key columns are exactly the GROUP BY columns, so each view row is unique on
            // them.
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_commande_N_Cde ON _view_showroom_commande_N_Cde(no_collection, no_marque, no_magasin, no_classification);");
            // Recomputes the stored rows; without this, a view that already existed would keep
            // stale totals.
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_commande_N_Cde");

            // Same shape as the order view but over movement lines, summing delivered quantity and
            // keeping only headers with flag_type below 63.
            ctx.SQLExecute("CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_commande_N_Liv AS \r\n SELECT COALESCE( sum(l.qt_liv) ,0) as qt_liv, m.no_marque, e.no_collection, no_classificationlien as no_classification, e.no_magasin\r\n FROM ligmvt as l\r\n LEFT JOIN entmvt as e USING (no_entmvt)\r\n LEFT JOIN collection as co USING(no_collection)\r\n LEFT JOIN critmod as c USING (no_critmod)\r\n LEFT JOIN modele as m USING (no_modele)\r\n LEFT JOIN classification as cl USING(no_classification)\r\n WHERE c.quarantaine = 0 and e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63  and c.no_saison = co.no_saison\r\n GROUP BY m.no_marque, e.no_collection, e.no_magasin, cl.no_classificationlien ");
            // Same four-column key as the order view, matching this view's grouping.
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_commande_N_Liv  ON _view_showroom_commande_N_Liv(no_collection, no_marque, no_magasin, no_classification);");
            // Needed each run so later deliveries appear in the stored totals.
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_commande_N_Liv");

            // The CTE collects each distinct model and collection pair seen in a qualifying
            // delivery. Current stock, and its value at pamp, is rolled back to co.analysedatefin.
            // Sales dated after that date are added back and deliveries after it are subtracted.
            // Movements with typeent 64 after it are added and those with typeent 128 are
            // subtracted. Example: stock 10, 3 sold and 4 delivered after the date gives 10 + 3 -
            // 4 = 9. Only articles with stock above zero are kept. Classification comes from the
            // parent (cl1): its own id when at level 1, else its link.
            ctx.SQLExecute("CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_Hierarchie_stock AS \r\nWITH critcollection as\r\n(\r\n\tselect distinct no_critmod, no_collection FROM entmvt as e LEFT JOIN ligmvt USING(no_entmvt) LEFT JOIN collection as co USING(no_collection)\r\n\tWHERE  e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63 \r\n)\r\nSELECT \r\nCOALESCE(SUM(a.pamp* a.stock),0) \r\n+ SUM(COALESCE((SELECT SUM(d.qt_vte * d.pamp) FROM detvte as d WHERE d.no_article = a.no_article and d.maj = 2 and d.date_vte > co.analysedatefin), 0))\r\n- SUM(COALESCE((SELECT SUM(d.qt_liv * d.pa) FROM detmvt as d LEFT JOIN ligmvt USING(no_ligmvt) LEFT JOIN entmvt as e USING(no_entmvt) WHERE d.no_article = a.no_article and e.maj = 2 and e.flag_type < 256 and e.date_ent > co.analysedatefin), 0))\r\n+ SUM(COALESCE((SELECT SUM(d.qt_mvt * d.paht) FROM mvtdet as d LEFT JOIN mvtlig USING(no_mvtlig) LEFT JOIN mvtmagasin as e USING(no_mvtmagasin) WHERE d.no_article = a.no_article and e.maj = 2 and e.typeent = 64 and e.datevaleur > co.analysedatefin), 0))\r\n- SUM(COALESCE((SELECT SUM(d.qt_mvt * d.paht) FROM mvtdet as d LEFT JOIN mvtlig USING(no_mvtlig) LEFT JOIN mvtmagasin as e USING(no_mvtmagasin) WHERE d.no_article = a.no_article and e.maj = 2 and e.typeent = 128 and e.datevaleur > co.analysedatefin), 0))\r\nas pastock,\r\nCOALESCE(SUM(a.stock), 0)\r\n+ SUM(COALESCE((SELECT SUM(d.qt_vte) FROM detvte as d WHERE d.no_article = a.no_article and d.maj = 2 and d.date_vte > co.analysedatefin), 0))\r\n- SUM(COALESCE((SELECT SUM(d.qt_liv) FROM detmvt as d LEFT JOIN ligmvt USING(no_ligmvt) LEFT JOIN entmvt as e USING(no_entmvt) WHERE d.no_article = a.no_article and e.maj = 2 and e.flag_type < 256 and e.date_ent > co.analysedatefin), 0))\r\n+ SUM(COALESCE((SELECT SUM(d.qt_mvt) FROM mvtdet as d LEFT JOIN mvtlig USING(no_mvtlig) LEFT JOIN mvtmagasin as e USING(no_mvtmagasin) WHERE d.no_article = a.no_article and e.maj = 2 and e.typeent = 64 and e.datevaleur > co.analysedatefin), 0))\r\n- SUM(COALESCE((SELECT SUM(d.qt_mvt) FROM mvtdet as d LEFT JOIN mvtlig USING(no_mvtlig) LEFT JOIN mvtmagasin as e USING(no_mvtmagasin) WHERE d.no_article = a.no_article and e.maj = 2 and e.typeent = 128 and e.datevaleur > co.analysedatefin), 0))\r\nas stock,\r\na.no_magasin, e.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END as no_classification, no_marque\r\nFROM critcollection as e\r\nLEFT JOIN collection as co USING(no_collection)\r\nLEFT JOIN critmod as c USING(no_critmod)\r\nLEFT JOIN article as a USING(no_critmod)\r\nLEFT JOIN modele as m USING(no_modele)\r\nLEFT JOIN classification as cl USING(no_classification)\r\nLEFT JOIN classification as cl1 on(cl1.no_classification = cl.no_classificationlien)\r\nWHERE c.quarantaine = 0 and c.no_saison = co.no_saison and a.stock > 0\r\nGROUP BY a.no_magasin, e.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END, no_marque");
            // Key matches the GROUP BY, including the CASE expression exposed as
            // no_classification.
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_Hierarchie_stock ON _view_showroom_Hierarchie_stock(no_collection, no_marque, no_magasin, no_classification);");
            // Stock and every dated correction are read at refresh time, so results depend on when
            // this runs.
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_Hierarchie_stock");


            // Sums positive quantities of movement details with t_typeent 128 from headers with
            // maj above 1. A movement counts for a collection from its date_debut up to, but not
            // including, the next collection's date_debut. With no later collection the bound
            // defaults to 2100-01-01. Example: for collections starting on D1 < D2, a movement
            // dated D1 counts for the first and one dated D2 for the second.
            ctx.SQLExecute("CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_Hierarchie_liv AS \r\nWITH critcollection as\r\n(\r\n\tselect distinct no_critmod, no_collection FROM entmvt as e LEFT JOIN ligmvt USING(no_entmvt) LEFT JOIN collection as co USING(no_collection)\r\n\tWHERE  e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63 \r\n)\r\nSELECT COALESCE(SUM(d.qt_mvt), 0) as recus,\r\na.no_magasin, co.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END as no_classification, no_marque\t\t\r\nFROM critcollection as e\r\nLEFT JOIN collection as co USING(no_collection)\r\nLEFT JOIN critmod as c USING(no_critmod)\r\nLEFT JOIN article as a USING(no_critmod)\r\nLEFT JOIN modele as m USING(no_modele) \r\nLEFT JOIN classification as cl USING(no_classification)\r\nLEFT JOIN classification as cl1 on(cl1.no_classification = cl.no_classificationlien)\r\nLEFT JOIN mvtdet as d USING(no_article)\r\nLEFT JOIN mvtlig as lm USING(no_mvtlig)\r\nLEFT JOIN mvtmagasin as mm USING(no_mvtmagasin)\r\nWHERE d.t_typeent = 128 and c.quarantaine = 0 and not mm.annulation and mm.maj > 1 and d.qt_mvt > 0 and \r\nt_datevaleur >= co.date_debut and t_datevaleur < COALESCE((SELECT date_debut FROM collection as c1 WHERE c1.date_debut > co.date_debut order by date_debut limit 1 ), '2100-01-01'::date)\tand c.no_saison = co.no_saison\r\nGROUP BY a.no_magasin, co.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END, no_marque");
            // Same four-column key as the other hierarchy views.
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_Hierarchie_liv ON _view_showroom_Hierarchie_liv(no_collection, no_marque, no_magasin, no_classification);");
            // Needed each run to pick up newly validated movements.
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_Hierarchie_liv");

            // Sums sold quantity and its value at pamp between analysedatedebut and
            // analysedatefin, both bounds inclusive. Since the WHERE tests d.date_vte, articles
            // with no sales drop out despite the LEFT JOIN.
            ctx.SQLExecute("CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_Hierarchie_vte AS \r\nWITH critcollection as\r\n(\r\n\tselect distinct no_critmod, no_collection FROM entmvt as e LEFT JOIN ligmvt USING(no_entmvt) LEFT JOIN collection as co USING(no_collection)\r\n\tWHERE  e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63 \r\n)\r\nSELECT SUM(d.qt_vte)   as qt_vte, SUM(d.qt_vte * d.pamp) as pavte,  \r\na.no_magasin, co.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END as no_classification, no_marque\t\t\r\nFROM critcollection as e\r\nLEFT JOIN collection as co USING(no_collection)\r\nLEFT JOIN critmod as c USING(no_critmod)\r\nLEFT JOIN modele as m USING(no_modele) \r\nLEFT JOIN classification as cl USING(no_classification)\r\nLEFT JOIN classification as cl1 on(cl1.no_classification = cl.no_classificationlien)\r\nLEFT JOIN article as a USING(no_critmod)\r\nLEFT JOIN detvte as d ON(d.no_article = a.no_article)\r\nWHERE  d.date_vte >= co.analysedatedebut and  d.date_vte <= co.analysedatefin and c.no_saison = co.no_saison \r\nGROUP BY a.no_magasin, co.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END, no_marque");
            // Same four-column key, matching the GROUP BY.
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_Hierarchie_vte ON _view_showroom_Hierarchie_vte(no_collection, no_marque, no_magasin, no_classification);");
            // Needed each run so new sales inside the analysis window are counted.
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_Hierarchie_vte");


            // Lists each size available to a model through dispotaille and joins the article for
            // that exact size. A size with no sale has a NULL date, and COALESCE swaps in the
            // window bounds so the row still passes and shows qte 0. Classification here is the
            // article's own, not rolled up, and the size label is part of the grouping.
            ctx.SQLExecute("CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_vte_taille AS \r\nWITH critcollection as\r\n(\r\n\tselect distinct no_critmod, no_collection FROM entmvt as e LEFT JOIN ligmvt USING(no_entmvt) LEFT JOIN collection as co USING(no_collection)\r\n\tWHERE  e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63 \r\n)\r\nSELECT sum(COALESCE(d.qt_vte, 0)) as qte, lt.libelle as taille,  \r\na.no_magasin, co.no_collection, cl.no_classification as no_classification, no_marque\t\t\r\nFROM critcollection as e\r\nLEFT JOIN collection as co USING(no_collection)\r\nLEFT JOIN critmod as c USING(no_critmod)\r\nLEFT JOIN dispotaille as dp USING(no_critmod)\r\nLEFT JOIN libtaille as lt USING(no_libtaille)\r\nLEFT JOIN modele as m USING(no_modele)\r\nLEFT JOIN classification as cl USING(no_classification)\r\nLEFT JOIN article as a ON(c.no_critmod = a.no_critmod and a.no_libtaille = lt.no_libtaille)\r\nLEFT JOIN detvte as d ON(d.no_article = a.no_article)\r\nLEFT JOIN ligvte as l USING(no_ligvte)\r\nWHERE  COALESCE(d.date_vte, co.analysedatedebut)  >= co.analysedatedebut and  COALESCE(d.date_vte, co.analysedatefin) <= co.analysedatefin and c.no_saison = co.no_saison \r\nGROUP BY a.no_magasin, co.no_collection, cl.no_classification, no_marque, lt.libelle");
            // The key adds taille because this view is grouped per size label.
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_vte_taille ON _view_showroom_vte_taille(no_collection, no_marque, no_magasin, no_classification, taille);");
            // Last refresh; it recomputes per-size sales for the current analysis window.
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_vte_taille");
        }
    }
}
