namespace Braritro.Shared
{
    public static class Id
    {
        /// <summary>
        /// A new random id of 16 hexadecimal characters.
        /// </summary>
        public static string Next16() => Guid.NewGuid().ToString("N").Substring(0, 16);
    }
}
