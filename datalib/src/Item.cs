using System;

namespace datalib
{
    /// <summary>
    /// One password vault entry as the vault file keeps it; Password is encrypted.
    /// </summary>
    public class Item
    {
        public Guid ID { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string PasswordHash { get; set; }
        public string BreachStatus { get; set; }
        public string Notes { get; set; }
        public string iconBase64 { get; set; }
    }
}
