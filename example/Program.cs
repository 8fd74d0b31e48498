using norteRo.Utilitaire;
using RepGestionBase;

// Builds and refreshes the showroom views in the database that the connection string names.
MaterialView.traitement(new ContexteReplicateur(args[0]));
