/*
 * Checks that a fixed set of game files in a folder match recorded SHA-256 digests and that no
 * unlisted executable module sits beside them, then starts BRIDETIA.exe from that folder. Main
 * picks the folder and calls Verify, which throws on the first problem it finds. Hash reads each
 * file whole and, for Conquer.exe, first rewrites two bytes to one value so that several accepted
 * variants of that file give the same digest. With --verify, the outcome is printed to the console
 * and nothing is launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

internal class CalriVik
{
    /// <summary>
    /// Keys are paths relative to the root, with '/' as separator, and values are lowercase hex
    /// digests. Lookups ignore case, so the scan in Verify accepts a file named "assist.dll". The
    /// public-key.xml key contains a separator, so it never equals a bare file name in that scan.
    /// </summary>
    private static readonly Dictionary<string, string> Expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Assist.dll"] = "6fbf98b668b0a20d6d7ee6074cdc25bb692951740c487707e47dd8db365f9c73",
        ["C3_CORE_DLL.dll"] = "739f1486928cd7ae9ef98abf555dd754785ccf681caf9959befc6b18e83f6f3e",
        ["Chat.dll"] = "a1cff2be558f57cfa37e1055322de69889f082ef061eba5fa771c5e7029fb8e5",
        ["Conquer.exe"] = "eb628ebb6a08ced1c399e141a7a074da8aad52c7bdac943d899e24547f6777a3",
        ["DataThread.dll"] = "af2a283415b3279b677c71581dd75e297d240b5384aef0805f15edca0a33dcc2",
        ["Flash.ocx"] = "94058fe5343d8d76d313998e1db44a0bedd47184b132fa6c3ace021cb665d703",
        ["GameData.dll"] = "af0b615df470fd9d9bdaf814ae81aa33c1a847778fa261b622408b55b96a1340",
        ["GameInput.dll"] = "ea2968d4362c188156b1d54669b35f1035bd1a4ea0fda21caed1e1168d36e1c8",
        ["GameRole.dll"] = "cc443bb1de38a12a2fa8ce2bb72c6e698ae3ceaf1a33484cb4e8566cb822c428",
        ["GraphicData.dll"] = "b443c9193791b5ba243581ea8999f5f64ff96d8ff6b8c9eac55793a2a204fd85",
        ["BRIDETIA.exe"] = "4e14120a709294826e973431c304185a3dbe3e8ae692b355270a6cc50e841e96",
        ["NDsound.dll"] = "9e5bb8fcac7423a4400c4a4c13f96125b6a627c720a4140ec9158617d1be98a1",
        ["Net.dll"] = "89fc6bd533530684aca82dee5748ccea06bc0918986e057e6e158505a49fb3b0",
        ["Role3D.dll"] = "68a034abc109e9752325aa8873370dd4406a56215ce587dd85e1c71514a3ecaa",
        ["RoleView.dll"] = "e659c81d3fcd8261458f793e6170095cb94004e7e143059d4a70fe41ebbd0da8",
        ["TqPackage.dll"] = "d8be5893180adc72859624c3071810686b39806c809775a4bd5cd355b1f42413",
        ["graphic.dll"] = "71825513331572d6f6ee27af28fba664d8eab44a91a8a1947ea9745c4973622e",
        ["mfc42.dll"] = "721232b09c0431b57b2c5d5147114c6a139ea8d2ce98f5644013132de7c66bcf",
        ["msvcp60.dll"] = "fed76003f544525783796a22a07b190a8340874c11b5cf1999196c697d51e154",
        ["BRIDETIA.exe.config"] = "437bdebb297587a4135332e004ef892dae09a3a46f8c6c1e71066547da6a81ce",
        ["BRIDETIA/public-key.xml"] = "64b38efc525d414412593c1d2af958e9c6cce1597a97eea8c6075cc834da9a1b",
    };

    private static string Hash(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        // Both bytes must be equal and one of 0x19, 0x22 or 0x32, and the file must hold at least
        // 536396 bytes. Otherwise it throws. Both bytes are then set to 0x19 in the in-memory copy
        // only, so a file holding 0x22 at both offsets hashes the same as one holding 0x19.
        if (Path.GetFileName(path).Equals("Conquer.exe", StringComparison.OrdinalIgnoreCase))
        {
            const int offset = 536386, secondOffset = 536395;
            if (data.Length <= secondOffset || data[offset] != data[secondOffset] || (data[offset] != 0x19 && data[offset] != 0x22 && data[offset] != 0x32))
                throw new Exception("Unsupported FPS setting.");
            data[offset] = 0x19; data[secondOffset] = 0x19;
        }
        // Removing the dashes and lowercasing gives 64 hex characters, the same form as the table
        // values.
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private static void Verify(string root)
    {
        // Each listed file must exist and match its digest. The first failure throws with that
        // key, and no later entries are checked.
        foreach (KeyValuePair<string, string> item in Expected)
        {
            string path = Path.Combine(root, item.Key.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path)) throw new Exception("Required file missing: " + item.Key);
            if (!Hash(path).Equals(item.Value, StringComparison.OrdinalIgnoreCase))
                throw new Exception("File changed: " + item.Key);
        }

        // An extra unexpected module can hijack game libraries.
        HashSet<string> executables = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".ocx", ".sys" };
        // Only files directly in the root are scanned. ALNOLIN.exe is let through without a table
        // entry. Any other .exe, .dll, .ocx or .sys file whose name is not a key throws.
        foreach (string file in Directory.GetFiles(root))
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            if (!executables.Contains(extension)) continue;
            string name = Path.GetFileName(file);
            if (name.Equals("ALNOLIN.exe", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Expected.ContainsKey(name)) throw new Exception("Unexpected executable file: " + name);
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        bool check = args.Length > 0 && args[0] == "--verify";
        try
        {
            // A folder argument is honoured only in verify mode. For example, "--verify C:\Game"
            // checks C:\Game, while a plain start checks the launcher's own base directory.
            string root = check && args.Length > 1
                ? Path.GetFullPath(args[1])
                : AppDomain.CurrentDomain.BaseDirectory;
            Verify(root);
            if (check)
            {
                Console.WriteLine("Integrity checks passed (not an antivirus result).");
                return;
            }
            // The game starts through the shell with the root as its working directory, and the
            // launcher does not wait for it to exit.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(root, "BRIDETIA.exe"));
            start.WorkingDirectory = root;
            start.UseShellExecute = true;
            Process.Start(start);
        }
        catch (Exception error)
        {
            // Every failure, whether verification or launch, ends with exit code 2. In verify mode
            // the message goes to standard error, and otherwise it is shown in a warning dialog.
            Environment.ExitCode = 2;
            if (check) Console.Error.WriteLine(error.Message);
            else MessageBox.Show(error.Message + "\nInstall the matching official package. Keep antivirus enabled.", "BRIDETIA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
