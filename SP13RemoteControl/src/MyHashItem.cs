namespace SP13RemoteControl
{
    /// <summary>
    /// One entry of a translated list: the key looked up in the language table and the text shown.
    /// </summary>
    public class MyHashItem
    {
        public string HashKey { get; set; }
        public string HashValue { get; set; }
    }
}
