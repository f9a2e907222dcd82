// Stand-in for the target plug-in local.repo.tetoaddon 0.3.2, which can't be had here: only the
// two methods that TetoEyesFix patches and the Start that the host calls, written from its code.
using System;
using System.IO;
using System.Security.Cryptography;
using BepInEx;

namespace RepoTeto
{
    [BepInPlugin("local.repo.tetoaddon", "Teto & Pearto", "0.3.2")]
    public class TetoAddon : BaseUnityPlugin
    {
        // SHA-256 of the UmamusumeSemibots.dll 2.2.0 build that this version insists on.
        private const string BaseModSha256 = "6737fde7787af35d8fc07e5e065478c68c1831e6d4e2e9ceaee84aec5d635f9c";

        private void Start()
        {
            RegisterModel();
        }

        private void RegisterModel()
        {
            string dir = Path.GetDirectoryName(GetType().Assembly.Location);
            if (Sha256Hex(File.ReadAllBytes(Path.Combine(dir, "UmamusumeSemibots.dll"))) != BaseModSha256)
                throw new InvalidOperationException("The inspected UmamusumeSemibots.dll is not the 2.2.0 build; Teto & Pearto will not load.");

            byte[] model = RuntimeModelFactory.CreateTeto(Path.Combine(dir, "teto.rpm"));
            Logger.LogInfo("Loaded the teto model: " + model.Length + " bytes, SHA-256 " + Sha256Hex(model));
        }

        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }

    public static class RuntimeModelFactory
    {
        public static byte[] CreateTeto(string path)
        {
            using (Stream s = File.OpenRead(path))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
