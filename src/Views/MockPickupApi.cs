namespace TaldeNo.Views
{
    /// <summary>
    /// The pickup status simulator's back end: it sends nothing, and answers whether the update it
    /// is given would be accepted.
    /// </summary>
    public static class MockPickupApi
    {
        private static readonly string[] Statuses = { "ReadyForContainerLabelling", "PickedUp", "Exception" };

        /// <summary>
        /// Succeeds for a known status with a password and a message; otherwise answers why not.
        /// </summary>
        public static Task<(bool success, string error)> UpdatePickupSimulatedAsync(string status, string password, string message)
        {
            if (!Statuses.Contains(status))
                return Task.FromResult((false, $"Unknown pickup status {status}"));
            if (string.IsNullOrEmpty(password))
                return Task.FromResult((false, "Password is required"));
            if (string.IsNullOrWhiteSpace(message))
                return Task.FromResult((false, "Message is required"));
            return Task.FromResult((true, (string)null));
        }
    }
}
