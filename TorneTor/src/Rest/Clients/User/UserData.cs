namespace TorneTor.Rest.Clients.User
{
    /// <summary>
    /// A tenant user as the server sends it; the local User table holds the same columns (Dapper
    /// maps SELECT * to it).
    /// </summary>
    public class UserData
    {
        public string Id { get; set; }

        public string Email { get; set; }

        public string TenantId { get; set; }

        public bool IsDefault { get; set; }

        public bool Syncing { get; set; }

        public string LastTimelineId { get; set; }

        /// <summary>
        /// "owner", "admin", "user" or "guest".
        /// </summary>
        public string Role { get; set; }

        /// <summary>
        /// "active", "blocked", "deleted", and locally also "logout".
        /// </summary>
        public string Status { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// First and last name, or the e-mail address when the server has no name.
        /// </summary>
        public string GetFullName()
        {
            var fullName = $"{FirstName} {LastName}".Trim();
            return fullName.Length > 0 ? fullName : Email;
        }

        public bool IsDeleted()
        {
            return Status == "deleted";
        }

        public bool IsBlocked()
        {
            return Status == "blocked";
        }

        public bool IsGuest()
        {
            return Role == "guest";
        }
    }

    /// <summary>
    /// The data of the user a token belongs to.
    /// </summary>
    public class ExtendedUserData : UserData
    {
    }
}
