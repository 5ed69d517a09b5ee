namespace MySteganography
{
    /// <summary>
    /// The secret file which is hidden in a bitmap, with its name and size.
    /// </summary>
    public class SecretData
    {
        /// <summary>
        /// The name of the secret file.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The size of the secret file in bytes.
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// The location where the secret file is saved.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// The bytes of the secret file.
        /// </summary>
        public byte[] SecretFile { get; set; }
    }
}
