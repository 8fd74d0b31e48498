-- The tables that MaterialView.traitement reads, with just the columns that its SQL uses.
CREATE TABLE collection (no_collection integer PRIMARY KEY, no_saison integer, date_debut date, analysedatedebut date, analysedatefin date);
CREATE TABLE classification (no_classification integer PRIMARY KEY, no_classificationlien integer, t_niveau integer);
CREATE TABLE modele (no_modele integer PRIMARY KEY, no_marque integer, no_classification integer);
CREATE TABLE critmod (no_critmod integer PRIMARY KEY, no_modele integer, no_saison integer, quarantaine integer);
CREATE TABLE libtaille (no_libtaille integer PRIMARY KEY, libelle varchar);
CREATE TABLE dispotaille (no_critmod integer, no_libtaille integer);
CREATE TABLE article (no_article integer PRIMARY KEY, no_critmod integer, no_libtaille integer, no_magasin integer, stock numeric, pamp numeric);
CREATE TABLE entcde (no_entcde integer PRIMARY KEY, no_collection integer, no_magasin integer, quarantaine integer, annulation boolean, maj integer);
CREATE TABLE ligcde (no_entcde integer, no_critmod integer, qt_cde numeric);
CREATE TABLE entmvt (no_entmvt integer PRIMARY KEY, no_collection integer, no_magasin integer, quarantaine integer, annulation boolean, maj integer, flag_type integer, date_ent date);
CREATE TABLE ligmvt (no_ligmvt integer PRIMARY KEY, no_entmvt integer, no_critmod integer, qt_liv numeric);
CREATE TABLE detmvt (no_ligmvt integer, no_article integer, qt_liv numeric, pa numeric);
CREATE TABLE ligvte (no_ligvte integer PRIMARY KEY);
CREATE TABLE detvte (no_ligvte integer, no_article integer, qt_vte numeric, pamp numeric, maj integer, date_vte date);
CREATE TABLE mvtmagasin (no_mvtmagasin integer PRIMARY KEY, typeent integer, datevaleur date, annulation boolean, maj integer);
CREATE TABLE mvtlig (no_mvtlig integer PRIMARY KEY, no_mvtmagasin integer);
CREATE TABLE mvtdet (no_mvtlig integer, no_article integer, qt_mvt numeric, paht numeric, t_typeent integer, t_datevaleur date);
