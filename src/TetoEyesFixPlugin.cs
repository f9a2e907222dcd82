using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace TetoEyesFix
{
    [BepInPlugin(PluginGuid, "Teto Eyes Fix", "1.0.0")]
    [BepInDependency(TargetGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class TetoEyesFixPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "local.repo.tetoaddon.eyesfix";
        public const string TargetGuid = "local.repo.tetoaddon";
        private const string PatchResource = "teto.rpm.eyesfix";

        internal static ManualLogSource Log;
        private static byte[] patchData;
        private static ConfigEntry<bool> skipBaseHashCheck;

        private void Awake()
        {
            Log = Logger;
            skipBaseHashCheck = Config.Bind(
                "General", "SkipBaseModHashCheck", true,
                "Teto & Pearto 0.3.2 refuses to load unless UmamusumeSemibots is byte-identical to version "
                + "2.2.0. Keep this true if your UmamusumeSemibots build differs (e.g. a newer 2.2.x). "
                + "Set false for the original strict behaviour.");

            try
            {
                PluginInfo info;
                // The plugin may be listed while Instance is null, and its assembly is reached
                // through Instance.
                if (!Chainloader.PluginInfos.TryGetValue(TargetGuid, out info) || info.Instance == null)
                {
                    Log.LogError("Teto & Pearto (" + TargetGuid + ") is not loaded; nothing to fix.");
                    return;
                }

                Assembly targetAsm = info.Instance.GetType().Assembly;
                Log.LogInfo("Found Teto & Pearto " + info.Metadata.Version + " at " + targetAsm.Location);

                int done = Install(targetAsm, skipBaseHashCheck.Value);
                Log.LogInfo("Teto Eyes Fix ready (" + done + " patch(es) applied).");
            }
            catch (Exception ex)
            {
                Log.LogError("Teto Eyes Fix failed to initialise; the original mod is left untouched: " + ex);
            }
        }

        internal static int Install(Assembly asm, bool skipHashCheck)
        {
            // The patch bytes are loaded before any method is patched, and OpenTeto depends on
            // them. A missing resource throws here, before any method has been patched.
            patchData = LoadEmbeddedPatch();
            var harmony = new Harmony(PluginGuid);
            int count = 0;

            // A missing type throws here and is caught in Awake. If RegisterModel then cannot be
            // found, the CreateTeto patch is already in place.
            Type factory = asm.GetType("RepoTeto.RuntimeModelFactory", true);
            MethodInfo createTeto = AccessTools.Method(factory, "CreateTeto");
            if (createTeto == null) throw new MissingMethodException("RuntimeModelFactory.CreateTeto");
            harmony.Patch(createTeto, transpiler: new HarmonyMethod(
                typeof(TetoEyesFixPlugin), nameof(CreateTetoTranspiler)));
            count++;

            if (skipHashCheck)
            {
                Type addon = asm.GetType("RepoTeto.TetoAddon", true);
                MethodInfo register = AccessTools.Method(addon, "RegisterModel");
                if (register == null) throw new MissingMethodException("TetoAddon.RegisterModel");
                harmony.Patch(register, transpiler: new HarmonyMethod(
                    typeof(TetoEyesFixPlugin), nameof(RegisterModelTranspiler)));
                count++;
            }
            return count;
        }

        // ------------------------------------------------------------------ transpilers

        public static IEnumerable<CodeInstruction> CreateTetoTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo replacement = AccessTools.Method(typeof(TetoEyesFixPlugin), nameof(OpenTeto));
            MethodInfo openRead = AccessTools.Method(typeof(File), nameof(File.OpenRead), new Type[] { typeof(string) });
            int replaced = 0;

            foreach (CodeInstruction ci in instructions)
            {
                // Only the first File.OpenRead call in CreateTeto is redirected; any later calls
                // keep their original target. OpenTeto takes one string, as File.OpenRead does, so
                // the stack effect of the call is unchanged.
                if (replaced == 0 && ci.opcode == OpCodes.Call && ci.operand is MethodInfo mi && mi == openRead)
                {
                    ci.operand = replacement;   // File.OpenRead(path) -> OpenTeto(path)
                    replaced++;
                }
                yield return ci;
            }

            // This runs only once Harmony has enumerated every instruction, because the method is
            // a lazy iterator.
            if (replaced == 0)
            {
                Log.LogError("CreateTeto: File.OpenRead call not found - eye fix NOT applied (incompatible Teto & Pearto version?).");
            }
        }

        public static IEnumerable<CodeInstruction> RegisterModelTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            bool skipped = false;

            // The i + 2 bound keeps list[i + 2] in range. Lists shorter than three instructions
            // skip the loop.
            for (int i = 0; i + 2 < list.Count; i++)
            {
                string s = list[i].operand as string;
                // The match needs the exact shape ldstr, newobj, throw. Turning those instructions
                // into nops rather than removing them keeps the instruction count and any labels
                // attached to them.
                if (list[i].opcode == OpCodes.Ldstr
                    && s != null && s.IndexOf("inspected UmamusumeSemibots", StringComparison.Ordinal) >= 0
                    && list[i + 1].opcode == OpCodes.Newobj
                    && list[i + 2].opcode == OpCodes.Throw)
                {
                    // replace the whole "throw new InvalidOperationException(...)" statement with nops
                    for (int k = 0; k < 3; k++) { list[i + k].opcode = OpCodes.Nop; list[i + k].operand = null; }
                    skipped = true;
                    break;
                }
            }

            if (!skipped)
            {
                Log.LogWarning("RegisterModel: base-mod hash check not found - nothing to skip.");
            }
            return list;
        }

        // ------------------------------------------------------------------ replacement

        // Drop-in replacement for File.OpenRead(path) that opens the patched (fixed) model bytes.
        public static Stream OpenTeto(string path)
        {
            try
            {
                string name = Path.GetFileName(path);
                // Only a file named teto.rpm, in any directory and any letter case, is patched.
                // Every other path behaves as the original call.
                if (!string.Equals(name, "teto.rpm", StringComparison.OrdinalIgnoreCase))
                    return File.OpenRead(path);

                byte[] raw = File.ReadAllBytes(path);
                byte[] result = ApplyPatch(raw);
                // The stream is read-only and holds no file handle.
                return new MemoryStream(result, writable: false);
            }
            catch (Exception ex)
            {
                // On any failure this falls back to the original open. A missing file therefore
                // still throws from File.OpenRead, as it would without the patch.
                Log.LogError("Eye fix failed, loading teto.rpm unmodified: " + ex.Message);
                return File.OpenRead(path);
            }
        }

        // ------------------------------------------------------------------ patch engine

        private static byte[] ApplyPatch(byte[] data)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(patchData)))
            {
                string magic = Encoding.ASCII.GetString(r.ReadBytes(8));
                if (magic != "ETFIX001") throw new InvalidDataException("Bad patch header.");

                byte[] sourceHash = r.ReadBytes(32);
                byte[] resultHash = r.ReadBytes(32);
                int count = (int)r.ReadUInt32();

                byte[] dataHash = Sha256(data);
                // The result hash is tested before the source hash, so a file that already has the
                // fix is returned unchanged instead of being reported as unexpected.
                if (Equal(dataHash, resultHash))
                {
                    Log.LogInfo("teto.rpm already contains the eye fix; leaving as is.");
                    return data;                       // idempotent
                }
                if (!Equal(dataHash, sourceHash))
                {
                    Log.LogWarning("teto.rpm is not the expected Teto & Pearto 0.3.2 file (SHA-256 "
                                   + Hex(dataHash) + "). Eye fix NOT applied.");
                    return data;
                }

                // Expected source: apply the byte edits.
                byte[] result = (byte[])data.Clone();
                // Edit records follow the 76-byte header (8 magic, 32 + 32 hash, 4 count). Each
                // record is a uint32 offset, a uint32 length and that many bytes. For example,
                // offset 100 with length 4 overwrites bytes 100 to 103.
                for (int i = 0; i < count; i++)
                {
                    int offset = (int)r.ReadUInt32();
                    int len = (int)r.ReadUInt32();
                    byte[] bytes = r.ReadBytes(len);
                    // A short read means the patch is truncated. The bounds checks keep each edit
                    // inside the copied file.
                    if (bytes.Length != len || offset < 0 || offset + len > result.Length)
                        throw new InvalidDataException("Corrupt patch.");
                    Buffer.BlockCopy(bytes, 0, result, offset, len);
                }

                // Any throw here reaches the catch in OpenTeto, which then loads the file
                // unmodified.
                if (!Equal(Sha256(result), resultHash))
                    throw new InvalidDataException("Patched teto.rpm failed verification.");

                Log.LogInfo("Eye fix applied to teto.rpm in memory (" + count + " edits). No files were changed.");
                return result;
            }
        }

        private static byte[] LoadEmbeddedPatch()
        {
            using (Stream s = typeof(TetoEyesFixPlugin).Assembly.GetManifestResourceStream(PatchResource))
            {
                if (s == null) throw new FileNotFoundException("Embedded resource missing: " + PatchResource);
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[8192];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    return ms.ToArray();
                }
            }
        }

        private static byte[] Sha256(byte[] b)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(b);
        }

        private static string Hex(byte[] b)
        {
            // For example, bytes 0xAB, 0x01 give "ab01".
            return BitConverter.ToString(b).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
