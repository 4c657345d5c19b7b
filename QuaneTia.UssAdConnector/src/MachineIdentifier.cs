using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QuaneTia.CommonUtils.RegistryUtils;
using Microsoft.Win32;

namespace QuaneTia.Uss.AdConnector
{
    /// <summary>
    /// Компонент для определения уникального идентификатора (отпечатка) устройства.
    /// </summary>
    internal class MachineIdentifier : IMachineIdentifier
    {
        /// <summary>
        /// Параметры ключа реестра, откуда будет браться зерно для создания отпечатка.
        /// </summary>
        private const string RegistryPath = "Software\\Microsoft\\Windows NT\\CurrentVersion";

        private readonly string _cachedFingerprint;

        /// <summary>
        /// Конструктор. Загружает зерно,создаёт хеш и попутно кеширует его.
        /// </summary>
        public MachineIdentifier()
        {
            // Computed once per instance, so registry changes made after construction are not seen
            // until a new instance is created.
            _cachedFingerprint = this.CreateFingerprint();
        }

        /// <summary>
        /// Возвращает созданный при конструкторе отпечаток.
        /// </summary>
        /// <returns>Строковое представление отпечатка машины.</returns>
        public string GetFingerprint()
        {
            return _cachedFingerprint;
        }

        /// <summary>
        /// Создаёт "зерно" - хеш строку, чтобы в дальнейшем её кэшировать.
        /// </summary>
        /// <returns>MD5-хэш строки.</returns>
        private string CreateFingerprint()
        {
            // Идентификатор продукта Windows
            var firstSeedPart = RegistryAccess.Instance.GetString(RegistryPath, "ProductId");


            // Дата установки ОС
            var secondSeedPart = RegistryAccess.Instance.GetDword(RegistryPath, "InstallDate");


            // Разделитель
            const string keyValuesDelimiter = "_";

            // Дата-время установки ОС
            object installTime;
            using (var key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                installTime = key?.GetValue("InstallTime", 0);
            }

            // The format yields ProductId_InstallDate_InstallTime. Changing the order, the
            // delimiter or any part gives every machine a different fingerprint. A missing
            // InstallTime value formats as 0, and an unopenable key formats as an empty string.
            return GetHashString(string.Format("{0}{1}{2}{1}{3}", firstSeedPart, keyValuesDelimiter, secondSeedPart,
                installTime));
        }

        /// <summary>
        /// Возвращает MD5-хеш входной строки
        /// </summary>
        /// <param name="inputString">входная строка</param>
        /// <returns>массив байтов хеша строки в кодировке UTF-8</returns>
        private static byte[] GetHash(string inputString)
        {
            // The hash object is disposed after each call rather than shared.
            using (var md5 = MD5.Create())
                return md5.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        private static string GetHashString(string inputString)
        {
            var sb = new StringBuilder();
            // The 16 MD5 bytes become 32 upper-case hex characters. X2 keeps the leading zero, so
            // 0x0A gives "0A", which keeps the length fixed.
            foreach (var b in GetHash(inputString))
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }
    }
}
