/*
 * Defines the data carriers passed between startup, licence checking, login, FTP configuration,
 * file listing and the admin dashboard; apart from the role checks and NomComplet on
 * SessionUtilisateur they only hold values. ConfigFtpChiffree mirrors the locally stored FTP
 * settings, with the password still encrypted and the AES key and IV kept as hex strings, while
 * SessionUtilisateur holds a separate FtpPassword that EffacerMotDePasseFtp sets to null. Rights
 * are recomputed from the Role string on every read, so assigning Role changes every Peut property
 * and EstAdmin at once. StatutLicence is shared by ResultatDemarrage and
 * ResultatVerificationLicence.
 */
using System;

namespace ClariDocPro
{
    /// <summary>
    /// Resultat de verification du demarrage : peut-on ouvrir l'app ou doit-on afficher un message.
    /// </summary>
    public class ResultatDemarrage
    {
        public bool PeutOuvrir { get; set; }
        /// <summary>
        /// Fully qualified because ResultatDemarrage sits in the ClariDocPro namespace while the
        /// enum is declared in ClariDocPro.Models further down, and the property carries the same
        /// name as the enum.
        /// </summary>
        public ClariDocPro.Models.StatutLicence StatutLicence { get; set; }
        public string MessageLicence { get; set; }
        public string Message { get; set; }
        public string HardwareId { get; set; }
        public string Palier { get; set; }
        public bool FtpConnecte { get; set; }
    }
}

namespace ClariDocPro.Models
{
    /// <summary>
    /// VALIDE is the first member, so it is also the value of any StatutLicence field that was
    /// never assigned.
    /// </summary>
    public enum StatutLicence { VALIDE, ERREUR_RESEAU, MACHINE_NON_AUTORISEE }

    /// <summary>
    /// Informations de la session active d'un utilisateur mobile.
    /// </summary>
    public class SessionUtilisateur
    {
        public int UserId { get; set; }
        public int ClientId { get; set; }
        public string Nom { get; set; }
        public string Prenom { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
        // Pouvoirs par role (coherence avec le serveur / EspaceAdmin)
        public bool PeutSupprimer { get { return Role == "BOSS" || Role == "ADMIN" || Role == "SUPERADMIN"; } }
        /// <summary>
        /// Each right is an exact, case-sensitive comparison with Role; a null role or a
        /// differently cased one such as "admin" yields false for all of them.
        /// </summary>
        public bool PeutCreerUtilisateur { get { return Role == "BOSS" || Role == "ADMIN" || Role == "SUPERADMIN"; } }
        /// <summary>
        /// Creating admins and changing the FTP password are limited to BOSS and SUPERADMIN; ADMIN
        /// gets deletion, user creation and folder edits but not these two.
        /// </summary>
        public bool PeutCreerAdmin { get { return Role == "BOSS" || Role == "SUPERADMIN"; } }
        public bool PeutModifierDossiers { get { return Role == "BOSS" || Role == "ADMIN" || Role == "SUPERADMIN"; } }
        public bool PeutChangerMdpFtp { get { return Role == "BOSS" || Role == "SUPERADMIN"; } }
        public string NomSociete { get; set; }
        public string CodeClient { get; set; }
        public string PalierLicence { get; set; }
        public DateTime? DateFinLicence { get; set; }
        public DateTime HeureConnexion { get; set; } = DateTime.Now;

        // Propriétés calculées
        public bool EstAdmin => Role == "ADMIN" || Role == "BOSS" || Role == "SUPERADMIN";
        /// <summary>
        /// Interpolation turns a null part into an empty string, so a missing Prenom leaves a
        /// leading space before Nom.
        /// </summary>
        public string NomComplet => $"{Prenom} {Nom}";

        // Configuration FTP déchiffrée et chargée depuis la base central
        public string FtpHost { get; set; }
        public int FtpPort { get; set; }
        public string FtpUser { get; set; }
        public string FtpPassword { get; set; }
        public string FtpFingerprint { get; set; }
        public string FtpBasePath { get; set; }
        public string StorageMode { get; set; }

        // Identifiant matériel de la machine courante (empreinte)
        public string HardwareId { get; set; }

        // Identifiant en base de la machine physique (résolu/enregistré au démarrage).
        // Sert à récupérer les documents créés sur CE poste (machine_id) pour la synchro ClariDoc Desktop.
        public int? MachineId { get; set; }

        /// <summary>
        /// Only drops this object's reference to the password string; copies held elsewhere are not
        /// touched.
        /// </summary>
        public void EffacerMotDePasseFtp()
        {
            FtpPassword = null;
        }
    }

    /// <summary>
    /// Résultat d'une vérification de licence.
    /// </summary>
    public class ResultatVerificationLicence
    {
        public StatutLicence Statut { get; set; }
        public string Message { get; set; }
        public int ClientId { get; set; }
        public string Palier { get; set; }
    }

    /// <summary>
    /// Résultat d'une tentative de connexion mobile.
    /// </summary>
    public class ResultatLogin
    {
        public bool Succes { get; set; }
        public string Message { get; set; }
        public SessionUtilisateur Session { get; set; }
    }

    // ================================================================
    // MODÈLE LOCAL : Configuration FTP Chiffrée
    // ================================================================
    public class ConfigFtpChiffree
    {
        public string FtpHost { get; set; }
        /// <summary>
        /// Stays 0 when no config row exists; DatabaseManager.ObtenirConfigFtpAsync substitutes 21
        /// only when a row has a NULL port.
        /// </summary>
        public int FtpPort { get; set; }
        public string FtpUser { get; set; }
        /// <summary>
        /// Ciphertext produced by DatabaseManager from the AesKeyHex and IvBaseHex stored in the
        /// same config row, so the three values must stay together.
        /// </summary>
        public string FtpPasswordEnc { get; set; }
        public string FtpFingerprint { get; set; }
        public string FtpBasePath { get; set; }
        public string AesKeyHex { get; set; }
        public string IvBaseHex { get; set; }
        public string StorageMode { get; set; }
    }
    // ================================================================
    // MODÈLE : Fichier scanné
    // ================================================================
    public class InfoFichier
    {
        public int Id { get; set; }
        public string NomFichier { get; set; }
        public string TypeFichier { get; set; }
        /// <summary>
        /// Nullable because taille_octets may be NULL in the fichiers table; ListerFichiersAsync
        /// maps NULL to null here, not to 0.
        /// </summary>
        public long? TailleOctets { get; set; }
        public string DossierLogique { get; set; }
        /// <summary>
        /// DatabaseManager inserts files as EN_ATTENTE and stamps date_upload only when this status
        /// becomes VALIDE.
        /// </summary>
        public string StatutUpload { get; set; }
        public DateTime? DateUpload { get; set; }
        public string CheminFtp { get; set; }
        public DateTime DateCreation { get; set; }
        /// <summary>
        /// Filled by ListerFichiersAsync with the constant 'Local User', not with a name read from
        /// the database.
        /// </summary>
        public string ScanneParNom { get; set; }
    }

    // ================================================================
    // MODÈLE : Statistiques Dashboard
    // ================================================================
    public class DashboardStats
    {
        public int TotalUtilisateurs { get; set; }
        public int UtilisateursInactifs { get; set; }
        public int FichiersScannes { get; set; }
        public int FichiersEnAttente { get; set; }
        public int MachinesActives { get; set; }
        public string QuotaUtilisateurs { get; set; }
        public string QuotaMachines { get; set; }
        public int ScansAujourdhui { get; set; }
        public int ScansMois { get; set; }
        public int UtilisateursActifs { get; set; }
        public int TotalSocietes { get; set; }
        /// <summary>
        /// Plain DataTables, so their columns are whatever the filling query returns; this class
        /// fixes no layout.
        /// </summary>
        public System.Data.DataTable AlertesLicences { get; set; }
        public System.Data.DataTable Historique7Jours { get; set; }
    }
    // ================================================================
    // MODÈLE : Liste Utilisateurs Admin
    // ================================================================
    public class InfoUtilisateur
    {
        public int Id { get; set; }
        public string Role { get; set; }
        public string Nom { get; set; }
        public string Prenom { get; set; }
        public string Email { get; set; }
        public bool Actif { get; set; }
        public DateTime? DerniereConnexion { get; set; }
        public DateTime DateCreation { get; set; }
    }
}
