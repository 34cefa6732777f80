/*
 * Holds the fixed English text shown to the user: button labels, dialog titles and the longer
 * messages under them. A title and its message usually sit in pairs, with the message named after
 * the title plus Desc, such as ConfirmLogout and ConfirmLogoutDesc. Every member is a const
 * string, so C# copies its value into each caller at compile time, and an edited text only appears
 * in callers that are rebuilt. The class holds no state and needs no setup.
 */
using System.Linq;

namespace EvsaLio.Datatier
{
    public static class Strings
    {
        /// <summary>
        /// Button labels such as this one are in upper case, while dialog titles use title case.
        /// </summary>
        public const string Accept = "ACCEPT";
        public const string AddNote = "ADD NOTE";
        public const string Arrive = "ARRIVE";
        public const string Cancel = "CANCEL";
        /// <summary>
        /// Title for the message in ConfirmChangeRouteDesc, which warns that the current route will
        /// be cleared.
        /// </summary>
        public const string ConfirmChangeRoute = "Confirm Change Route";
        public const string ConfirmChangeRouteDesc = "Are you sure you'd like to change route? Your current route will be cleared.";
        public const string ConfirmDeletePhoto = "Confirm Deletion";
        public const string ConfirmDeletePhotoDesc = "Are you sure you'd like to delete this photo?";
        /// <summary>
        /// EZTransfer and EZUnload each have a confirm title here and a matching result title
        /// further down.
        /// </summary>
        public const string ConfirmEZTransfer = "Confirm EZTransfer";
        public const string ConfirmEZUnload = "Confirm EZUnload";
        public const string ConfirmLoadFromPreloads = "Confirm Load Preloads";
        public const string ConfirmLogout = "Confirm Logout";
        public const string ConfirmLogoutDesc = "Are you sure you'd like to log out?";
        public const string CurrentRouteOrStopNoLongerExistsDesc = "You will need to select your route and current stop again.";
        public const string Edit = "EDIT";
        public const string EnterServerAddress = "Enter Server Address";
        public const string Error = "Error";
        public const string Explanation = "Explanation";
        public const string EZTransferResult = "EZTransfer Result";
        public const string EZUnloadResult = "EZUnload Result";
        public const string FailedToLoadRoutes = "Failed To Load Routes";
        public const string FailedToLoadShipments = "Failed To Load Shipments";
        public const string FailedToOpenAppStore = "Failed To Open App Store";
        public const string FailedToOpenPlayStore = "Failed To Open Play Store";
        public const string FailedToSearchShipments = "Failed To Search Shipments";
        public const string FailedToTakePhoto = "Failed To Take Photo";
        public const string FailedToTakePhotoDesc = "Please try again.";
        /// <summary>
        /// The title reads as a status and the Desc text gives the detail; HasUnsyncedChanges has a
        /// title but no Desc here.
        /// </summary>
        public const string HasNoUnsyncedChanges = "All Changes Synced";
        public const string HasNoUnsyncedChangesDesc = "No changes to sync.";
        public const string HasUnsyncedChanges = "Unsynced Changes";
        public const string IncidentReported = "Incident Reported";
        public const string InvalidServerAddress = "Invalid Server Address";
        public const string InvalidServerAddressDesc = "Please enter a valid server address.";
        public const string LocationRequired = "Location Required";
        /// <summary>
        /// States why location access is asked for, to go with the LocationRequired title.
        /// </summary>
        public const string LocationRequiredDesc = "Your location is periodically sent to the main application allowing managers, dispatchers, and sales staff the ability to see your location as you progress through the stops on your route.";
        public const string LoginFailed = "Login Failed";
        public const string MustBeOnLoginFormToChangeServer = "You can only change the server from the login screen.";
        /// <summary>
        /// Quotes the word ARRIVE as literal text, which matches the Arrive label, so renaming that
        /// label means editing this message too.
        /// </summary>
        public const string MustBeOnSiteFormToScan = "You can only scan shipments while at a site. Tap \"ARRIVE\" to arrive at the next site.";
        public const string No = "NO";
        public const string NoCamera = "No Camera";
        public const string NoCameraDesc = "No Camera Available.";
        public const string NoConnection = "Unable to connect to remote host, please check your internet connection.";
        public const string Ok = "OK";
        public const string PermissionDenied = "Permission Denied";
        public const string PermissionDeniedPhotos = "Unable to take photos.";
        /// <summary>
        /// Android and iOS each get their own wording, since the iOS text tells the user which menu
        /// to open.
        /// </summary>
        public const string PromptToOpenDateAndTimeSettingsAndroid = "Would you like to open the date and time settings to adjust this?";
        /// <summary>
        /// The inner quotes are escaped with backslashes, so the text keeps them around the menu
        /// and switch names.
        /// </summary>
        public const string PromptToOpenDateAndTimeSettingsIOS = "Would you like to open settings to adjust this? You'll need to go to \"General > Date & Time\" then ensure either \"Set Automatically\" is turned on, or that the time is set correctly.";
        public const string ResumeCurrentRoute = "Resume Route";
        public const string RouteNeedsSelectedForScan = "Route Not Selected";
        public const string RouteNeedsSelectedForScanDesc = "You must select a route before you can scan shipments.";
        public const string ScannerConnectionFailed = "Scanner Connection Failed";
        public const string ViewHistory = "View History";
        public const string Yes = "YES";
    }
}
