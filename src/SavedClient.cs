namespace FenmeLia
{
    /// <summary>One entry of the saved clients list (clients.json).</summary>
    public sealed class SavedClient
    {
        public SavedClient()
        {
            Name = "";
            AddressOrId = "";
            Password = "";
            Group = "";
            LastConnected = "";
        }

        public string Name { get; set; }
        public string AddressOrId { get; set; }
        public string Password { get; set; }
        public string Group { get; set; }
        /// <summary>Display text "dd/MM/yyyy HH:mm", empty when never connected.</summary>
        public string LastConnected { get; set; }
    }
}
