/*
 * Builds a text-file datasource from the output of an external exporter program. At initialization
 * it checks the settings and finds the exporter next to the running assembly. It then checks the
 * exporter's signing certificate chain and thumbprint before running it, with the configured data
 * folder as its working directory. The program's standard output is copied into a CSV in the temp
 * folder, and a CSV written within the last five minutes is reused instead. The CSV is then handed
 * to the base text-file datasource as comma-delimited with a header line, while the columns come
 * from a fixed list of 43 fields.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace BravaLor.Datasources.BriritiaExporter.RUS2015
{
    /// <summary>
    /// DatasourceInitialize must run before the base class can read anything, because the base is
    /// only set up inside createExportFile. The base receives the generated text-file settings, not
    /// the JSON passed in by the caller.
    /// </summary>
    public class BriritiaExporterDatasource : TextFileDatasource
    {
        /// <summary>
        /// Placed in Path.GetTempPath(), so every instance running under the same temp folder reads
        /// and writes the same file.
        /// </summary>
        private const string constCsvFile = "briritiaexport.csv";
        /// <summary>
        /// Appended to BriritiaFolder to form the exporter's working directory.
        /// </summary>
        private const string constDatabaseFilesFolder = "data";
        /// <summary>
        /// Resolved against the directory of the executing assembly, so the exporter must be
        /// deployed beside this assembly.
        /// </summary>
        private const string constExporterApplication = "briritiaexporter.exe";

        // List of allowed certificates, extracted from the certificate itself, i.e. not taken from the signature file.
        private const string cBravaLorCertificateThumbprint = "8598785D46518C2000D84AABD3C850CADD839EE4";

        /// <summary>
        /// Checks the signed file and returns true if signature is present and signed by the BravaLor certificate.
        /// </summary>
        /// <param name="aFilePath">Path to signed file</param>
        /// <param name="aError">Set to error message when method returns FALSE.</param>
        /// <returns>TRUE when signed by BravaLor</returns>
        protected bool CheckFileCertificate(string aFilePath, ref string aError)
        {
            string lThumbprint = "";
            // On failure GetCertificateInfo has already filled aError and left lThumbprint empty,
            // so the method falls through to return false.
            if (GetCertificateInfo(aFilePath, ref lThumbprint, ref aError))
            {
                // Only this one certificate is accepted; a different certificate with a valid
                // chain still fails.
                if (lThumbprint == cBravaLorCertificateThumbprint)
                {
                    return true;
                }
                else
                {
                    // This message is set only when the chain built but the thumbprint did not
                    // match.
                    aError = aFilePath + " certificate not in the list of allowed certificates";
                }
            }
            return false;
        }

        /// <summary>
        /// The columns come from the fixed list below and not from the CSV header, and a new list
        /// is built on each call.
        /// </summary>
        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return predefinedBriritiaExportFields();
        }

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            BriritiaExporterSettings lSettings = JsonConvert.DeserializeObject<BriritiaExporterSettings>(JsonDatasourceSettings);
            // This check runs before the exporter is located, so a missing folder setting fails
            // before any file or certificate work is done. JsonConvert returns null for an empty
            // or "null" string, which fails here too.
            if (String.IsNullOrEmpty(lSettings?.BriritiaFolder))
            {
                throw new ArgumentException("BriritiaFolder");
            }

            // For example, an assembly loaded from C:\Plugins gives
            // C:\Plugins\briritiaexporter.exe.
            string lApplicationPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), constExporterApplication);
            if (!File.Exists(lApplicationPath))
            {
                throw new InvalidOperationException("Exporter Application \"" + lApplicationPath + "\" not found.");
            }

            string lError = "";
            // The signature check comes before createExportFile, so an executable that fails it is
            // never started.
            if (!CheckFileCertificate(lApplicationPath, ref lError))
            {
                // The detailed reason goes only to the log, while the exception carries a generic
                // message.
                fireLog(DatasourceLogLevel.Error, "Briritia Exporter was not correctly codesigned. E=" + lError);
                throw new InvalidOperationException("Exporter Application was not correctly codesigned.");
            }

            // For example, BriritiaFolder "D:\Briritia" gives "D:\Briritia\data". This folder is
            // not checked for existence here.
            string lDatabaseFolder = Path.Combine(lSettings.BriritiaFolder, constDatabaseFilesFolder);
            createExportFile(lDatabaseFolder, lApplicationPath);
            // Returns the caller's settings JSON unchanged, not the text-file settings given to
            // the base class.
            return JsonDatasourceSettings;
        }

        private void createExportFile(string DatabaseFolder, string ExporterApplicationPath)
        {
            string lFilePath = Path.Combine(Path.GetTempPath(), constCsvFile);
            if (File.Exists(lFilePath))
            {
                // Both times are local. For example, a file last written at 10:00 is kept at 10:04
                // and deleted at 10:06, when the cutoff has moved past 10:01.
                DateTime lLatestFileModification = File.GetLastWriteTime(lFilePath);
                DateTime lTooCurrent = DateTime.Now.AddMinutes(-5);
                if (lLatestFileModification < lTooCurrent)
                {
                    fireLog(DatasourceLogLevel.Warning, "File older than 5 minutes: delete file.");
                    File.Delete(lFilePath);
                }
            }
            // Checked again because the block above may just have deleted the file. It is also
            // missing on a first run, and in both cases the exporter is run.
            if (!File.Exists(lFilePath))
            {
                var processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = ExporterApplicationPath;
                // Shell execution must be off for standard output to be redirected. No arguments
                // are passed, so only the working directory tells the run apart.
                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.CreateNoWindow = true;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processStartInfo.WorkingDirectory = DatabaseFolder;

                using (var process = Process.Start(processStartInfo))
                {
                    // File.CreateText creates or overwrites the CSV. The output is copied line by
                    // line while the process runs.
                    using (StreamWriter lWriter = File.CreateText(lFilePath))
                    {
                        // Reading the output to its end before WaitForExit keeps a full pipe
                        // buffer from blocking the exporter while this code waits for it.
                        using (StreamReader lReader = process.StandardOutput)
                        {
                            // Each copied line is written to disk at once rather than held in the
                            // writer's buffer.
                            lWriter.AutoFlush = true;
                            while (true)
                            {
                                string lLine = lReader.ReadLine();
                                // ReadLine returns null only when the exporter closes its standard
                                // output, which ends the copy.
                                if (lLine == null)
                                {
                                    break;
                                }
                                else
                                {
                                    lWriter.WriteLine(lLine);
                                }
                            }
                        }
                    }
                    // The exit code is only logged. The CSV written so far is used whatever its
                    // value, even if it is empty or partial.
                    process.WaitForExit();
                    fireLog(DatasourceLogLevel.Info, String.Format("Process started={0}, finished={1} with exit code={2} ", process.StartTime, process.ExitTime, process.ExitCode));
                }
            }

            // If no CSV exists here, the base class is not initialized and no error is raised.
            if (File.Exists(lFilePath))
            {
                // The file's first line is treated as headers and skipped as data, and fields are
                // split on commas.
                TextFileSettings lTextFileSettings = new TextFileSettings()
                {
                    BracketPairDetectionDisabled = true,
                    Delimiter = ',',
                    FileName = lFilePath,
                    FirstLineContainsHeaders = true
                };

                // FullImport is always true here, whatever value the caller passed to
                // DatasourceInitialize.
                base.DatasourceInitialize(JsonConvert.SerializeObject(lTextFileSettings), FullImport: true);
            }
        }

        protected override int DatasourceGetTotalRecords()
        {
            // Returns -1 rather than counting the lines in the CSV.
            return -1;
        }

        /// <summary>
        /// Extracts information from a certificate in a signed file.
        /// </summary>
        /// <param name="aFilePath">File with signature</param>
        /// <param name="aThumbprint">Thumbprint of certificate</param>
        /// <param name="aError">On error, error message is placed in this variable.</param>
        /// <returns>TRUE on success</returns>
        protected static bool GetCertificateInfo(string aFilePath, ref string aThumbprint, ref string aError)
        {
            bool lResult = false;
            try
            {
                // CreateFromSignedFile reads the signer certificate from the file's Authenticode
                // signature and throws if the file is unsigned or missing. That exception is
                // caught below, and the result is wrapped in X509Certificate2 to get Thumbprint
                // and to build a chain.
                X509Certificate2 lSignInfo = new X509Certificate2(X509Certificate.CreateFromSignedFile(aFilePath));
                // Revocation is not checked at all, so the revocation flag has no effect.
                // IgnoreNotTimeValid lets an expired or not-yet-valid certificate pass. The
                // one-minute timeout limits any URL retrieval during the build.
                X509Chain lChain = new X509Chain
                {
                    ChainPolicy = {
                        RevocationFlag          = X509RevocationFlag.EndCertificateOnly,
                        RevocationMode          = X509RevocationMode.NoCheck,
                        UrlRetrievalTimeout     = new TimeSpan(0, 1, 0),
                        VerificationFlags       = X509VerificationFlags.IgnoreNotTimeValid
                    }
                };

                // Build returns false when no chain to a trusted root can be formed under this
                // policy. aThumbprint is then left unchanged.
                if (lChain.Build(lSignInfo))
                {
                    aThumbprint = lSignInfo.Thumbprint;
                    lResult = true;
                }
                else
                {
                    aError = "Certificate chain not verified";
                }
            }
            catch (Exception lException)
            {
                // Any exception becomes an error message, so the method reports failure through
                // its return value and never throws.
                aError = "Error checking certificate: " + lException.Message;
            }

            return lResult;
        }

        /// <summary>
        /// Builds the 43 columns. Each Identifier is a zero-based index written as text, from "0"
        /// to "42". Index 4 uses DoeNummerField, indexes 5 to 7 use TelefoonNummerField, and all
        /// others use NormalField.
        /// </summary>
        private IEnumerable<DatasourceField> predefinedBriritiaExportFields()
        {
            return new List<DatasourceField>()
            {
                new DatasourceField() {
                    // Identifiers are strings, so "10" and "2" are distinct text values and are
                    // not ordered as numbers.
                    Identifier      = "0",
                    FieldLabel      = "titel",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "1",
                    FieldLabel      = "voorletters",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "2",
                    FieldLabel      = "voornaam",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "3",
                    FieldLabel      = "voorvoegsel",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "4",
                    FieldLabel      = "naam",
                    FieldType       = DatasourceFieldType.DoeNummerField
                },
                new DatasourceField() {
                    Identifier      = "5",
                    FieldLabel      = "telefoon_thuis",
                    FieldType       = DatasourceFieldType.TelefoonNummerField
                },
                new DatasourceField() {
                    Identifier      = "6",
                    FieldLabel      = "telefoon_werk",
                    FieldType       = DatasourceFieldType.TelefoonNummerField
                },
                new DatasourceField() {
                    Identifier      = "7",
                    FieldLabel      = "telefoon_mobiel",
                    FieldType       = DatasourceFieldType.TelefoonNummerField
                },
                new DatasourceField() {
                    Identifier      = "8",
                    FieldLabel      = "speciaal",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "9",
                    FieldLabel      = "gebdat",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "10",
                    FieldLabel      = "patientnr",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "11",
                    FieldLabel      = "debiteurnr",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "12",
                    FieldLabel      = "volgnr",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "13",
                    FieldLabel      = "locatie",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "14",
                    FieldLabel      = "administratie",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "15",
                    FieldLabel      = "debiteurdeclaratie",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "16",
                    FieldLabel      = "apartefactuur",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "17",
                    FieldLabel      = "kopiefactuur",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "18",
                    FieldLabel      = "geslacht",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "19",
                    FieldLabel      = "bezoekdatum",
                    FieldType       = DatasourceFieldType.NormalField
                },

                 new DatasourceField() {
                    Identifier      = "20",
                    FieldLabel      = "oproepinterval",
                    FieldType       = DatasourceFieldType.NormalField
                },

                 new DatasourceField() {
                    Identifier      = "21",
                    FieldLabel      = "uw_keuze",
                    FieldType       = DatasourceFieldType.NormalField
                },

                 new DatasourceField() {
                    Identifier      = "22",
                    FieldLabel      = "kenmerk1",
                    FieldType       = DatasourceFieldType.NormalField
                },

                 new DatasourceField() {
                    Identifier      = "23",
                    FieldLabel      = "kenmerk2",
                    FieldType       = DatasourceFieldType.NormalField
                },

                 new DatasourceField() {
                    Identifier      = "24",
                    FieldLabel      = "kenmerk3",
                    FieldType       = DatasourceFieldType.NormalField
                },

                 new DatasourceField() {
                    Identifier      = "25",
                    FieldLabel      = "kenmerk4",
                    FieldType       = DatasourceFieldType.NormalField
                },

                 new DatasourceField() {
                    Identifier      = "26",
                    FieldLabel      = "medewerker1",
                    FieldType       = DatasourceFieldType.NormalField
                },
                 new DatasourceField() {
                    Identifier      = "27",
                    FieldLabel      = "medewerker2",
                    FieldType       = DatasourceFieldType.NormalField
                },
                 new DatasourceField() {
                    Identifier      = "28",
                    FieldLabel      = "Locatie2",
                    FieldType       = DatasourceFieldType.NormalField
                },
                 new DatasourceField() {
                    Identifier      = "29",
                    FieldLabel      = "huisarts",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "30",
                    FieldLabel      = "verwijzer",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "31",
                    FieldLabel      = "BSN",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "32",
                    FieldLabel      = "invoerdatum",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "33",
                    FieldLabel      = "verwijderd",
                    FieldType       = DatasourceFieldType.NormalField
                },

                new DatasourceField() {
                    Identifier      = "34",
                    FieldLabel      = "verwijderdatum",
                    FieldType       = DatasourceFieldType.NormalField
                },

                new DatasourceField() {
                    Identifier      = "35",
                    FieldLabel      = "verwijdermedewerker",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "36",
                    FieldLabel      = "emailprive",
                    FieldType       = DatasourceFieldType.NormalField
                },

                new DatasourceField() {
                    Identifier      = "37",
                    FieldLabel      = "emailwerk",
                    FieldType       = DatasourceFieldType.NormalField
                },

                new DatasourceField() {
                    Identifier      = "38",
                    FieldLabel      = "straat",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "39",
                    FieldLabel      = "huisnummer",
                    FieldType       = DatasourceFieldType.NormalField
                },

                new DatasourceField() {
                    Identifier      = "40",
                    FieldLabel      = "postcode",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "41",
                    FieldLabel      = "plaats",
                    FieldType       = DatasourceFieldType.NormalField
                },
                new DatasourceField() {
                    Identifier      = "42",
                    FieldLabel      = "land",
                    FieldType       = DatasourceFieldType.NormalField
                }
            };
        }
    }

    /// <summary>
    /// Deserialized from the datasource settings JSON in DatasourceInitialize. Properties missing
    /// from the JSON stay null, and unknown ones are ignored by the default JsonConvert settings.
    /// </summary>
    public class BriritiaExporterSettings
    {
        /// <summary>
        /// Must be non-empty, or initialization throws ArgumentException. The "data" subfolder
        /// beneath it becomes the exporter's working directory.
        /// </summary>
        public string BriritiaFolder { get; set; }
    }
}
