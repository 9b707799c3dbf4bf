/*
 * Holds fixed message strings for the proxy's error reporting: three general messages, a key
 * string, and a nested set of failure texts, one for each operation. Every member is const, so its
 * value is copied into each compiled caller, and a changed text only reaches callers that are
 * rebuilt.
 */
namespace XMailAdminProxy
{
    public class Constants
    {
        public const string errorOccured = "Error occured.";
        public const string streamClosed = "Network stream closed.";
        public const string negativeResponse = "Negative server response.";
        /// <summary>
        /// Unlike its neighbours this value is a key rather than a readable message, so any code
        /// that stores an entry under it and any code that reads it back must use this same
        /// constant to match.
        /// </summary>
        public const string serverResponseExceptionKey = "serverResponse";

        /// <summary>
        /// The protected constructor stops other code from creating instances but still lets a
        /// class derive from this one; the constants are reached through the type name and need no
        /// instance.
        /// </summary>
        protected Constants()
        {
        }

        /// <summary>
        /// A struct used only as a named group of constants. Its instances would hold no data, and
        /// each text is read as Constants.FriendlyExceptions plus the member name.
        /// </summary>
        public struct FriendlyExceptions
        {
            public const string AddDomain = "Adding a domain failed.";
            public const string DeleteDomain = "Deleting a domain failed.";
            public const string AddUser = "Adding a user failed.";
            public const string AddCustomDomain = "Setting custom domain file failed.";
            public const string UserList = "Listing users failed.";
            public const string DeleteUser = "Deleting a user failed.";
            public const string ChangePassword = "Changing a user's password failed.";
            public const string AuthenticateUser = "Authenticate user failed.";
            public const string UserStatistics = "Retrieve user statistics failed.";
            public const string AddAlias = "Adding an alias failed.";
            public const string DeleteAlias = "Deleting an alias failed.";
            public const string ListAliases = "Listing aliases failed.";
            public const string ListUserVariables = "Listing user vars failed.";
            public const string SetUserVariables = "Setting user vars failed.";
            /// <summary>
            /// Same text as UserList, so the message alone does not show which of the two
            /// operations failed.
            /// </summary>
            public const string ListUsers = "Listing users failed.";
            public const string GetMailProcTab = "Getting mailproc.tab file failed.";
            public const string SetMailProcTab = "Setting mailproc.tab file failed.";
            /// <summary>
            /// GetCtrlAccounts shares its text with GetConfigFile, and SetCtrlAccounts shares its
            /// text with SetConfigFile.
            /// </summary>
            public const string GetCtrlAccounts = "Getting configuration file failed.";
            public const string SetCtrlAccounts = "Setting configuration file failed.";
            /// <summary>
            /// AddCustomDomain and SetCustomDomainTab carry one text, as do GetCustomDomainTab and
            /// GetCustomDomainFile.
            /// </summary>
            public const string GetCustomDomainTab = "Getting custom domain file failed.";
            public const string SetCustomDomainTab = "Setting custom domain file failed.";
            public const string AddMailingListUser = "Adding a mailing list user failed.";
            public const string DeleteMailingListUser = "Deleting a mailing list user failed.";
            public const string ListMailingListUsers = "Listing mailing list users failed.";
            public const string ListDomains = "Listing handled domains failed.";
            public const string AddDomainAlias = "Adding a domain alias failed.";
            public const string DeleteDomainAlias = "Deleting a domain alias failed.";
            public const string ListDomainAlias = "Listing alias domains failed.";
            public const string GetCustomDomainFile = "Getting custom domain file failed.";
            public const string ListCustomDomains = "Listing custom domains failed.";
            public const string AddPop3ExternalLink = "Adding a POP3 external link failed.";
            public const string DeletePop3ExternalLink = "Deleting a POP3 external link failed.";
            public const string ListPop3ExternalLink = "Listing POP3 external links failed.";
            public const string TogglePop3ExternalLink = "Enabling/disabling a POP3 external link failed.";
            public const string ListFiles = "Listing files failed.";
            public const string GetConfigFile = "Getting configuration file failed.";
            public const string SetConfigFile = "Setting configuration file failed.";

            /// <summary>
            /// From here the texts cover frozen messages, starting a queue flush and counting
            /// users, rather than domains, accounts and configuration files.
            /// </summary>
            public const string ListFrozenMessages = "Listing frozen messages failed.";
            public const string RescheduleFrozenMessages = "Rescheduling frozen message failed.";
            public const string DeleteFrozenMessages = "Deleting frozen message failed.";
            public const string GetFrozenMessage = "Getting frozen message failed.";
            public const string GetFrozenMessageLogFile = "Getting frozen message log file failed.";
            public const string StartQueueFlush = "Starting a queue flush failed.";
            public const string GetTotalUsers = "Counting users failed.";
        }
    }
}
