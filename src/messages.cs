/*
 * French user texts for the network layer, kept as constants so every error and label comes from
 * one place. Most are composite format strings passed to string.Format, and their numbered
 * placeholders fix how many arguments a caller must pass and in which order. The client dialogs
 * fill them with the dialog's runtime type name, a method or type name, or a zero-based parameter
 * index, wrap the text in a DispatcherException and abort. The rest are plain labels, such as the
 * dialog names copied into NetworkDialog.name and the descriptions of message kinds.
 */
namespace Quatevia.Network
{
    public class Messages
    {
        /// <summary>
        /// Texts for dialogs and remote object handling. Arguments are positional, so reordering
        /// placeholders in a text changes which value lands where without any compile-time check.
        /// </summary>
        public static class Dispatcher
        {
            /// <summary>
            /// These take the instantiated object's number as a placeholder, along with method,
            /// property or parameter details where the text names them.
            /// </summary>
            public const string DispatcherInstanciatedObjetNotFound = "L'objet n° {0} n'a pas été trouvé dans la liste des objets instanciés";
            public const string DispatcherBadTypeForParameterValue = "Le paramètre n°{0} ({1}) de la méthode {2} de l'objet n°{3} n'est pas du bon type";
            public const string DispatcherMethodNotFound = "La méthode {0} de l'objet n° {1} ({2}) n'a pas été trouvée";
            public const string DispatcherPropertyNotFound = "La propriété {0} de l'objet n° {1} ({2}) n'a pas été trouvée";
            public const string DispatcherPropertyReadOnly = "La propriété {0} de l'objet n° {1} est en lecture seule et ne peut être assignée";
            public const string DispatcherPropertyWriteOnly = "La propriété {0} de l'objet n° {1} n'est pas accessible en écriture";
            public const string DispatcherBadTypeForPropertyValue = "La valeur {0} à assigner à la propriété {1} de l'objet n°{2} n'est pas du bon type";
            public const string DispatcherUninstanciableType = "Le type {0} n'est pas instanciable sur le serveur";
            public const string DispatcherInstanciateObjectWrongConnection = "L'objet n°{0} ne peut pas être manipulé car il appartient à une autre connexion";
            /// <summary>
            /// {0} is the connection number; the same applies to the closed-connection and
            /// new-dialog texts below.
            /// </summary>
            public const string DispatcherNoOpenedDialog = "Aucun dialogue n'est ouvert sur la connexion n°{0}";
            public const string DispatcherHandleMessagesOnly = "Le NetworkServerDispatcher ne peut pas traiter une donnée reçue de type {0}, veuillez envoyer uniquement des {1}";
            /// <summary>
            /// Filled by every client dialog when a reply is not a NetworkMessageValue: {0} is the
            /// dialog's runtime type name, {1} the expected type name and {2} the received one. For
            /// example, a method-call dialog given some other message reports
            /// NetworkClientMethodCallDialog, NetworkMessageValue and that message's type name.
            /// </summary>
            public const string DispatcherBadMessageType = "Le dialogue {0} attend un message {1} mais a reçu un message {2}";
            /// <summary>
            /// {0} is the method name taken from the header; used when the server answers the
            /// method signature with anything but boolean true.
            /// </summary>
            public const string DispatcherBadMethodHeader = "La méthode {0} n'a pas été trouvée sur le serveur avec la signature fournie";
            /// <summary>
            /// {0} is the dialog's runtime type name; used when the server answers the opening
            /// message with anything but boolean true.
            /// </summary>
            public const string DispatcherDialogRefused = "Le dialogue de type {0} a été refusé par le serveur";
            /// <summary>
            /// {0} is the zero-based index of the refused argument and {1} the method name, so a
            /// refused first argument prints 0.
            /// </summary>
            public const string DispatcherBadMethodParameter = "Le paramètre n°{0} dans l'appel de la méthode serveur {1} est invalide";
            public const string DispatcherConnectionClosed = "La connexion n°{0} a été fermée";
            public const string DispatcherNewDialogOpened = "Une tentative d'ouverture de dialogue a échoué sur la connexion {0} car il existe déjà un dialogue ouvert sur cette connexion";
            public const string DispatcherUserDialogClosing = "L'utilisateur a fermé ce dialogue manuellement";
            /// <summary>
            /// {0} is a depth in the call stack; the next text takes a method name and a local type
            /// name.
            /// </summary>
            public const string DispatcherBadCallStackLevel = "Impossible de trouver la méthode de niveau {0} dans la pile d'appel";
            public const string DispatcherBadMethodName = "Impossible de trouver la méthode {0} dans l'objet local de type {1}";
            public const string DispatcherUnableToCallMethod = "Impossible d'appeler la méthode {0} car il n'existe ni dispatcher ni objet local";
            /// <summary>
            /// {0} names the sender and {1} the error text.
            /// </summary>
            public const string DispatcherReceptionException = "Une exception s'est produite lors de la réception de données du {0} : {1}";
            public const string DispatcherUnknownDialogType = "Le dialogue de type {0} est inconnu";
            /// <summary>
            /// Dialog labels. Each constructor in the NetworkDialog hierarchy overwrites name after
            /// its base has set it, so Name returns the label set by the most derived constructor.
            /// </summary>
            public const string NetworkDialogName = "Dialogue client serveur de base";
            public const string NetworkServerDialogName = "Dialogue client serveur de base coté serveur";
            public const string NetworkClientDialogName = "Dialogue client serveur de base coté client";
            public const string NetworkServerDialogMethodCallName = "Dialogue client serveur d'appel de méthode coté serveur";
            public const string NetworkClientDialogMethodCallName = "Dialogue client serveur d'appel de méthode coté client";
            public const string NetworkClientDialogObjectInstanciationName = "Dialogue client serveur d'instanciation d'objet coté client";
            public const string NetworkServerDialogObjectInstanciationName = "Dialogue client serveur d'instanciation d'objet coté serveur";
            /// <summary>
            /// Plain text with no placeholder, so it can be used without string.Format.
            /// </summary>
            public const string NetworkDialogAbortForConnectionClose = "Dialogue a été annulé car la connexion réseau a été fermée";
            public const string DispatcherBadTypeToInstanciate = "Le type {0} ne peut pas être instancié sur le serveur";
            /// <summary>
            /// {0} is the zero-based index of the refused constructor argument and {1} the type
            /// name being instantiated.
            /// </summary>
            public const string DispatcherBadConstructorParameter = "Le paramètre n°{0} dans l'appel dans l'appel du constructeur du type {1} est invalide";
            /// <summary>
            /// {0} is the number of argument values the client holds and {1} the type name; used
            /// when the server refuses the instantiation header.
            /// </summary>
            public const string DispatcherBadConstructorHeader = "Le constructeur comportant {0} paramètres pour le type {1} n'a pas été trouvée sur le serveur avec la signature fournie";
            public const string DispatcherUnableToInstanciateObject = "Impossible de lancer l'instanciation distante du type {0} depuis le client";
            /// <summary>
            /// Both take the connection number as {0}; one is for an unknown connection, the other
            /// for a closed one.
            /// </summary>
            public const string DispatcherDialogOnUnknownConnection = "Vous avez tenté d'ouvrir un dialogue client-serveur sur une connexion qui n'existe pas (connexion n° {0})";
            public const string DispatcherDialogOnClosedConnection = "Vous avez tenté d'ouvrir un dialogue client-serveur sur une connexion qui est fermée (connexion n° {0})";
        }

        /// <summary>
        /// Transport texts. The entries ending in Description are labels for message kinds; the
        /// others are format strings for send, connection and file-transfer failures.
        /// </summary>
        public static class Network
        {
            public const string NetworkMessageMethodHeaderDescription = "Signature de méthode";
            public const string NetworkMessageMethodParamsDescDescription = "Description des paramètres d'une méthode";
            public const string NetworkMessageMethodParamValueDescription = "Valeur d'un paramètre";
            public const string NetworkMessageMethodReturnDescription = "Valeur de retour d'une méthode";
            public const string NetworkMessagePropertyHeaderDescription = "Signature de propriété";
            public const string NetworkMessageValueDescription = "Valeur transmise via le réseau";
            public const string NetworkMessageObjectInstanciationDescription = "Instanciation d'objet";
            public const string NetworkMessageObjectReleaseDescription = "Destruction d'objet";
            public const string NetworkMessageDialogBeginDescription = "Démarrage d'un dialogue client - serveur";
            public const string NetworkMessageObjectIdDescription = "Id d'un objet instancié";
            public const string NetworkMessageDialogAbortDescription = "Abandon d'un dialogue client - serveur";
            public const string NetworkMessageCryptographyDescription = "Message clé pour cryptographie";
            public const string NetworkMessageConnectionAutorizationDescription = "Message d'autorisation d'une connction par le serveur";
            public const string NetworkMessageConnectionAbortDescription = "Interdiction d'une connexion client - serveur";
            public const string NetworkMessageConnectionShutdownDescription = "Fin normale d'une connexion client - serveur";
            public const string NetworkMessageDialogEndDescription = "Fin normale d'un dialogue client - serveur";
            /// <summary>
            /// In both send errors, {0} is the connection number the data was addressed to.
            /// </summary>
            public const string NetworkMessageUnknownConnection = "Vous avez tenté d'envoyer des données sur la connexion n°{0} qui est inconnue";
            public const string NetworkMessageClosedConnection = "Vous avez tenté d'envoyer des données sur la connexion n°{0} qui est fermée";
            /// <summary>
            /// {0} identifies the refused client.
            /// </summary>
            public const string NetworkMessageForbiddenClient = "Le client {0} n'est pas autorisé à se connecter au serveur ePOP";
            /// <summary>
            /// {0} is the remote end being reached; the failure text adds the reason as {1}.
            /// </summary>
            public const string NetworkMessageConnectionTimeout = "Le temps d'attende de la connexion vers {0} a été dépassé";
            public const string NetworkMessageConnectionFailed = "La connexion vers {0} a échoué pour la raison suivante : {1}";
            public const string NetworkMessageConnectionFailedForUnknownReason = "La connexion vers {0} a échoué pour une raison inconnue";
            public const string NetworkMessageUnallowedFileTransfert = "Une opération de transfert de données de fichier a été exécutée alors qu'aucun transfert n'a été débuté au préalable";
            /// <summary>
            /// {0} is the file and {1} the error text; the empty-file text takes only the file as
            /// {0}.
            /// </summary>
            public const string NetworkMessageFileTransfertError = "Une erreur s'est produite lors du transfert du fichier {0} : {1}";
            public const string NetworkMessageEmptyReceivedFile = "Le fichier reçu {0} est vide";
            public const string NetworkMessageFileSendBeginDescription = "Démarrage d'un transfert de fichier";
            public const string NetworkMessageFileSendEndDescription = "Fin d'un transfert de fichier";
            public const string NetworkMessageFileSendDescription = "Transfert de fichier";
            /// <summary>
            /// {0} carries the deserialization error text.
            /// </summary>
            public const string NetworkMessageUnserializeError = "L'erreur suivant s'est produite lors de la désérialisation d'une donnée reçue : {0}";
            /// <summary>
            /// Plain texts for actions tried on a closed listener or dispatcher, and for turning
            /// encryption off after it has been turned on.
            /// </summary>
            public const string NetworkMessageConnectionWhenClose = "Vous avez tenté une connexion à une station distante avec un listener à l'état 'fermé'";
            public const string NetworkMessageSendWhenClosed = "Vous avez tenté d'envoyer des données via un dispatcher à l'état 'fermé'";
            public const string NetworkEncryptionStopNotAllowed = "Il n'est pas possible de désactiver le cryptage de la communication une fois qu'il a été activé";
        }

        public static class NetworkErrors
        {
            /// <summary>
            /// Raised when no IP address and port have been set to work with.
            /// </summary>
            public const string MessageEndPointNotDefined = "L'adresse IP et le port d'écoute ne sont pas définis";
        }
    }
}
