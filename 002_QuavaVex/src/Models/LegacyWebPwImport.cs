using System;
using System.Collections.Generic;
using System.IO;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Models
{
    /// <summary>
    /// Imports the web passwords saved by legacy client installs into each user's database. A
    /// user's passwords sit in idb\{screenname}\webpw.idx as a table of domain to "id\tpassword".
    /// </summary>
    public class LegacyWebPwImport
    {
        const UInt32 ScreennameListKind = 0x14000010;
        const UInt32 WebPasswordTableKind = 1;

        static NLog.Logger _logger = NLog.LogManager.GetLogger("LegacyWebPwImport");

        public bool ImportAllWebPasswords(List<LegacyClientLocator.ClientInstall> installs, bool ifNeeded)
        {
            Int64 importedVersion = ifNeeded ? PrefCache.Instance.GetPref("WebPasswordImportedVersion", 0L, true) : 0L;
            if (LegacyImport.ImportVersionWebPasswords <= importedVersion || installs == null)
                return true;

            bool succeeded = true;
            foreach (var install in installs)
            {
                try
                {
                    using (var mainDb = new LegacyDatabase(LegacyDatabase.GetMainDBPath(install.AppDataPath)))
                    {
                        mainDb.Open();
                        foreach (var listedName in mainDb.GetList(ScreennameListKind) ?? new List<string>())
                        {
                            string name = listedName.NormalizeScreenname();
                            string pwPath = String.Format("{0}\\idb\\{1}\\webpw.idx", install.AppDataPath.TrimEnd('\\'), name);
                            if (!UserAccount.IgnoreNameOnImport(name) && File.Exists(pwPath))
                                ImportUser(name, pwPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception while importing web passwords");
                    succeeded = false;
                }
                if (ifNeeded)
                    break;
            }

            if (succeeded)
                PrefCache.Instance.SetPref("WebPasswordImportedVersion", LegacyImport.ImportVersionWebPasswords, true);
            return succeeded;
        }

        void ImportUser(string name, string pwPath)
        {
            List<string> table;
            using (var db = new LegacyDatabase(pwPath))
            {
                db.Open();
                table = db.GetTable(WebPasswordTableKind);
            }
            if (table == null)
                return;

            using (var userContext = Database.Instance.OpenUserContext(name, true))
            {
                if (userContext == null)
                    return;
                for (int i = 0; i + 1 < table.Count; i += 2)
                {
                    var idAndPassword = (table[i + 1] ?? string.Empty).Split(new[] { '\t' }, 2);
                    if (string.IsNullOrEmpty(table[i]) || idAndPassword.Length < 2)
                        continue;
                    new WebIdAndPassword { Domain = table[i], Id = idAndPassword[0], WebPassword = idAndPassword[1] }
                        .InsertOrUpdate(userContext, false, false);
                }
                Database.Instance.Submit(userContext, false);
            }
            _logger.Info("Imported web passwords for user {0}", name);
        }
    }
}
