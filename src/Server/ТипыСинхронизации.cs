namespace Server
{
    /// <summary>
    /// Типы синхронизации (значение TypeSync в реестре)
    /// </summary>
    internal static class ТипыСинхронизации
    {
        /// <summary>
        /// Устройство compares ТипСинхронизации with these values and also with the bare literals 1
        /// to 3.
        /// </summary>
        public const int Папки = 1;
        public const int Web1C = 2;
        public const int MSSQL = 3;
    }
}
