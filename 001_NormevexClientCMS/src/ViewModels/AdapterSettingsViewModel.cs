/*
 * A view model over rack locations whose commands export PI tag settings to CSV, localize AF XML
 * templates, produce Russian copies of AF ruleset files, and list assets. The Russian path runs in
 * stages. ExecuteReverseKeyTemplate collects element texts from the XML files as English strings
 * and matches them to English string-table keys. It then looks up Russian values by those keys and
 * lets a CSV translation document override or extend the result. Finally it rewrites each ruleset
 * file, longest English string first, into a Russian subfolder. The chosen file paths persist in
 * fields between runs, and ReplaceInOnePass adds to replacementsCount, which the run resets before
 * rewriting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Xml;
using Normevex.CoreDisplay.DataExporters;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using OSIsoft.AF;
using OSIsoft.AF.PI;
using File = System.IO.File;
using MessageBox = System.Windows.Forms.MessageBox;
using Microsoft.VisualBasic.FileIO;
using FieldType = Microsoft.VisualBasic.FileIO.FieldType;

namespace Normevex.Client.CMS.ViewModels
{
    /// <summary>
    /// This model was created specifically to allow print screening the PI adapter under the CMS.
    /// This is quick and dirty, without much care to the framework it is tapping into.
    /// There are still some remnants of the conversion in here.
    /// </summary>
    public class AdapterSettingsViewModel : ViewModel<Location>
    {
        /// <summary>
        /// Supplies the PI server name for the export and the elements shown by the asset list.
        /// </summary>
        private readonly IProvider provider;
        /// <summary>
        /// Merged English key/value table from the core and client resource files, rebuilt on every
        /// ExecuteReverseKeyTemplate run.
        /// </summary>
        private Dictionary<string, string> allENKeyValues;
        /// <summary>
        /// Russian key/value table, filled the same way as the English one but from the Russian
        /// resource files.
        /// </summary>
        private Dictionary<string, string> targetLanguageKeyValues;
        /// <summary>
        /// Pairs of (string-table key or "NOT COMMON KEYED", English text) for every text found in
        /// the AF XML files.
        /// </summary>
        private List<Tuple<string, string>> commonKeyAFLookups;
        /// <summary>
        /// Triples of (key or marker, Russian text, English text) that drive the replacements;
        /// Item3 is the text searched for and Item2 what replaces it.
        /// </summary>
        private List<Tuple<string, string, string>> commonKeyTranslations;
        /// <summary>
        /// CSV translations keyed by English text, loaded on each run.
        /// </summary>
        private Dictionary<string, string> translationDocument;
        /// <summary>
        /// Path of the master template, chosen once; while it is non-null, later runs reuse it and
        /// the ruleset list without prompting again.
        /// </summary>
        private string adapterMasterTemplateFile;
        private List<string> rulesetFiles;
        /// <summary>
        /// Number of distinct replacement triples that changed text, summed over every element
        /// touched in the latest run.
        /// </summary>
        private int replacementsCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="AdapterSettingsViewModel" /> class.
        /// </summary>
        /// <param name="store">The store.</param>
        public AdapterSettingsViewModel(IStore store, IProvider provider)
            : base("AdapterSettings", store)
        {
            // Edits on the underlying location collection are enabled; the base view model and the
            // rack filter below decide which rows appear.
            EnableAdds = true;
            EnableUpdates = true;
            EnableDeletes = true;

            where = WhereIsRackLocation;
            // The provider is required by the export and list commands, which call it without a
            // null check.
            this.provider = provider;

            // Each command calls one of this class's methods with no parameter, so all input comes
            // from file and folder dialogs.
            ExportCommand = new ParameterlessDelegateCommand(ExecuteExportAdapterSettings);
            GenerateLocalizedAFTemplate = new ParameterlessDelegateCommand(ExecuteGenerateLocalizedAFTemplate);
            ReverseKeyTemplate = new ParameterlessDelegateCommand(ExecuteReverseKeyTemplate);
            ListAssets = new ParameterlessDelegateCommand(ExecuteListAssets);
        }

        /// <summary>
        /// We need to create the localized AF Template file based on the current culture.
        /// This method uses the default culture for the application, tapping into the App.Culture static member.
        /// And based on the string table that is provided for the active culture, we'll translate all entries
        /// marked by $Key$.
        /// </summary>
        public void ExecuteGenerateLocalizedAFTemplate()
        {
            try
            {
                // Nothing happens unless both the source template and the output file are chosen.
                var templateFilename = UI.ShowOpenDialog("AF XML Template (*.xmlt)|*.xmlt", "AF XML Template File");
                if (templateFilename.IsNotNullOrEmpty())
                {
                    var outputFilename = UI.ShowSaveDialog("Localized AF XML Template File", "AF XML Template (*.xml)|*.xml");
                    if (outputFilename.IsNotNullOrEmpty())
                    {
                        // App.Culture names the culture passed to Translate for every $Key$ token
                        // in the file.
                        var culture = new CultureInfo(App.Culture);
                        // Counts every token whose translation came back as the missing-key
                        // marker, including repeats of the same key.
                        var notTranslatedCounter = 0;
                        using (var writer = File.CreateText(outputFilename))
                        {
                            using (var reader = File.OpenText(templateFilename))
                            {
                                while (!reader.EndOfStream)
                                {
                                    var line = reader.ReadLine();
                                    var newLine = line;

                                    //The user should not have many keys to translate within a single line,
                                    //but we now support multiple key declarations warranting this loop.
                                    var keyStartIndex = line.IndexOf('$');
                                    // Tokens are found by pairing dollar signs. For "a $K1$ b
                                    // $K2$", the '$' at 2 opens, the '$' at 5 closes and yields
                                    // "$K1$", the '$' at 9 opens again, and the '$' at 12 closes
                                    // and yields "$K2$". A final unpaired '$' is left as it is.
                                    var startIndex = keyStartIndex;
                                    while (keyStartIndex >= 0)
                                    {
                                        keyStartIndex = line.IndexOf('$', keyStartIndex + 1);
                                        if (startIndex >= 0 && keyStartIndex >= startIndex)
                                        {
                                            var eachKey = line.Substring(startIndex, (keyStartIndex - startIndex) + 1);
                                            var trimmedKey = eachKey.Trim('$');

                                            //translate
                                            string val = trimmedKey.Translate(culture);

                                            Log.AtInfo($"{trimmedKey}={val}");
                                            if (string.Compare(val, $"! No Entry, go back to start!") == 0)
                                            {
                                                //missing key from string table
                                                notTranslatedCounter++;
                                                Log.AtError("Missing Key in String Table: " + trimmedKey);
                                                val = $"{val} ({trimmedKey})";
                                            }

                                            //now update line to include translation
                                            newLine = newLine.Replace(eachKey, val);
                                            // Resetting to -1 makes the next '$' start a new token
                                            // instead of closing one that begins at the closing
                                            // '$' just used.
                                            startIndex = -1;
                                        }
                                        else
                                        {
                                            // This branch records an opening '$', or sets -1 once
                                            // IndexOf finds no more, which ends the loop.
                                            startIndex = keyStartIndex;
                                        }
                                    }

                                    // Lines are written in order even when they contain no tokens,
                                    // so the output keeps the template's structure.
                                    writer.WriteLine(newLine);
                                }
                            }
                        }

                        // The reported count includes every untranslated occurrence, so one
                        // missing key used twice counts as two.
                        var msg = $"Completed creating localized AF Template file: {outputFilename}.\nCurrent culture used: {culture.Name} ({culture.TwoLetterISOLanguageName})\nThere were {notTranslatedCounter} strings that were not found in string table.\n";
                        System.Windows.MessageBox.Show(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log($"Failed to Generate Localized AF Template File");
            }
        }

        /// <summary>
        /// Runs the whole Russian conversion. It gathers English texts, maps them to string-table
        /// keys, looks up Russian values, merges the CSV document, and rewrites the ruleset files.
        /// Every run prompts for four resource files and the CSV, and the first run also prompts
        /// for the master template and the ruleset folder.
        /// </summary>
        public void ExecuteReverseKeyTemplate()
        {
            List<Tuple<string, string>> afStringENLookups = new List<Tuple<string, string>>();

            // The master template path is the only marker checked, so the ruleset list is reused
            // whenever that path is set.
            if (!FilesAlreadyLoadedThisSession())
            {
                // Load Files
                adapterMasterTemplateFile = UI.ShowOpenDialog("Adapter AF XML Template (Setpoint_EN.xml)|Setpoint_EN.xml", "Adapter AF XML Template File");
                // Holds every file in the chosen folder, without subfolders; an unchosen folder
                // gives an empty list.
                rulesetFiles = GetAllRulesetFiles();
            }

            //
            // This block of code works because the .xml dictionary values can be duplicated
            // Across different key definitions.
            //

            List<string> allTranslatableFilesToStrip = new List<string>(rulesetFiles)
                .Append(adapterMasterTemplateFile)
                .ToList();

            // The master template is read only for its texts; only the ruleset files are rewritten
            // later.
            foreach (var file in allTranslatableFilesToStrip)
            {
                // Empty or missing paths are skipped, so an unchosen master template contributes
                // nothing.
                if (file.IsNotNullOrEmpty())
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    // Each call takes the text of direct child elements with the listed names
                    // under every matching element, in document order, and duplicates are kept.
                    afStringENLookups.AddRange(GetDescendants(doc.GetElementsByTagName("AFEnumerationSet"), "Name", "Description"));
                    afStringENLookups.AddRange(GetDescendants(doc.GetElementsByTagName("AFEnumerationValue"), "Name", "Description"));
                    afStringENLookups.AddRange(GetDescendants(doc.GetElementsByTagName("AFElementTemplate"), "Name", "Description",  "BaseTemplate"));
                    afStringENLookups.AddRange(GetDescendants(doc.GetElementsByTagName("AFAttributeTemplate"), "Name", "Description", "DefaultUOM"));
                    afStringENLookups.AddRange(GetDescendants(doc.GetElementsByTagName("AFAnalysisTemplate"), "Name", "Description", "Target"));
                }
            }

            // Replace them using the string tables
            allENKeyValues = GetExistingLanguageStringTableKeyValues("en");
            // The target culture is fixed to Russian here; the string passed only selects the
            // dialog captions.
            targetLanguageKeyValues = GetExistingLanguageStringTableKeyValues("ru");

            // Texts are matched to keys by value equality with the English table, so a text with
            // no identical English entry gets the "NOT COMMON KEYED" marker.
            commonKeyAFLookups = AddInStringTableKeysValueMatches(afStringENLookups, allENKeyValues);
            // The keys found above index the Russian table; texts without a Russian entry get a
            // "RU_MISSING_" prefixed placeholder.
            commonKeyTranslations = AddInTargetLanguageTranslations(targetLanguageKeyValues, commonKeyAFLookups);

            translationDocument = LoadTranslationDocument();
            // Changes commonKeyTranslations in place, so the CSV entries and overrides flow into
            // the sorted replacements below.
            MergeNonKeyedTranslationDocument(commonKeyTranslations, translationDocument);

            //
            // Replacement has to be done based on length to avoid replacing a shorter string before a longer
            // one - e.g. 'Setpoint Name Column Header' getting split out of a longer string at an earlier stage 
            // than searching for said longer string.
            //
            var replacements = commonKeyTranslations.OrderBy(item => item.Item3.Length).Reverse().ToList();

            CreateToBeTranslatedDocument(replacements);

            // Save off the resulting translation file

            replacementsCount = 0;
            // Only the ruleset files are rewritten and saved; the master template is never
            // modified.
            foreach (var file in rulesetFiles)
            {
                var doc = new XmlDocument();
                doc.Load(file);                              
                // Loading happens before this check, so the path must name a readable XML file at
                // this point.
                if (file.IsNotNullOrEmpty())
                {                    
                    ReplaceDescendants(doc.GetElementsByTagName("AFEnumerationSet"), replacements, "Name", "Description");
                    ReplaceDescendants(doc.GetElementsByTagName("AFEnumerationValue"), replacements, "Name", "Description");
                    ReplaceDescendants(doc.GetElementsByTagName("AFElementTemplate"), replacements, "Name", "Description", "BaseTemplate", "NamingPattern");
                    // This list of element names is wider than the one used when collecting texts,
                    // so any replacement string found in Value, ConfigString or TypeQualifier text
                    // is also translated.
                    ReplaceDescendants(doc.GetElementsByTagName("AFAttributeTemplate"), replacements, "Name", "Description", "TypeQualifier", "Value", "ConfigString", "DefaultUOM");
                    ReplaceDescendants(doc.GetElementsByTagName("AFAnalysisTemplate"), replacements, "Name", "Description", "Target");
                    // Analysis rules are only rewritten; no texts were collected from them.
                    ReplaceDescendants(doc.GetElementsByTagName("AFAnalysisRule"), replacements, "ConfigString", "VariableMapping");
                    // The output goes to a "Russian" subfolder next to the source file, which is
                    // created when missing. Every ".xml" in the name is removed, so
                    // "Rules.xml" becomes "Russian\Rules_RU.xml".
                    Directory.CreateDirectory(Path.GetDirectoryName(file) + "\\Russian");
                    doc.Save(Path.GetDirectoryName(file) + "\\Russian\\" + Path.GetFileName(file).Replace(".xml", "") + "_RU.xml");
                }
            }

            int total = replacementsCount;
        }

        private static void CreateToBeTranslatedDocument(List<Tuple<string, string, string>> items)
        {
            List<Tuple<string, string, string>> notDoneList = new List<Tuple<string, string, string>>();

            foreach (var item in items)
            {
                if (item.Item2.Contains("RU_MISSING"))
                {
                    notDoneList.Add(item);                   
                }
            }
           
        }

        /// <summary>
        /// True once a master template path has been stored in this instance.
        /// </summary>
        private bool FilesAlreadyLoadedThisSession()
        {
            return !(adapterMasterTemplateFile == null);            
        }

        /// <summary>
        /// Applies the CSV document to the replacement list. A CSV key equal to an English text
        /// replaces that entry's Russian text and drops later entries with the same English text. A
        /// CSV key with no match is appended as a "MANUAL ENTRY".
        /// </summary>
        private static void MergeNonKeyedTranslationDocument(List<Tuple<string, string, string>> replacements, Dictionary<string, string> translationDocument)
        {
            //
            // This is a set of Russian keys that need substitutions.
            //
            foreach (var translationKey in translationDocument)
            {
               bool foundItem = false;
                // A copy is iterated because the loop removes and overwrites items in the list it
                // scans.
                foreach (var replacementItem in new List<Tuple<string, string, string>>(replacements))
                {                    
                    if (replacementItem.Item3 == translationKey.Key)
                    {
                        // The "RU_MISSING_" prefix is stripped from the CSV value and the English
                        // text, so a CSV row whose value still carries the prefix ends up without
                        // it.
                        Tuple<string, string, string> tempTuple = new Tuple<string, string, string>(replacementItem.Item1, translationDocument[replacementItem.Item3].Replace("RU_MISSING_", ""), replacementItem.Item3.Replace("RU_MISSING_", ""));
                        // Only the first entry with this English text is kept. For three entries
                        // with the text "Limit", the second and third are removed and the first is
                        // overwritten.
                        var listOfEncounteredDuplicates = replacements.FindAll(item => item.Item3 == replacementItem.Item3);
                        foreach (Tuple<string, string, string> duplicate in listOfEncounteredDuplicates.Skip(1))
                        {
                            replacements.Remove(duplicate);
                        }
                        int indexToReplace = replacements.FindIndex(item => item.Item3 == replacementItem.Item3);
                        replacements[indexToReplace] = tempTuple;
                        foundItem = true;                        
                        break;
                    }
                }

               if (!foundItem)
               {
                   // Lets the CSV add translations for texts that no XML element or string table
                   // produced.
                   replacements.Add(new Tuple<string, string, string>("MANUAL ENTRY", translationDocument[translationKey.Key], translationKey.Key));
               }
            }
        }

        /// <summary>
        /// Reads the CSV rows as (first field, last field) pairs, so any middle columns are
        /// ignored. "#COMMA#" in either field becomes a comma.
        /// </summary>
        private Dictionary<string, string> LoadTranslationDocument()
        {
            var translationFileName = UI.ShowOpenDialog("Excel Translation Document (Translations.csv)|*.csv", "Excel Translation Document");
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            try
            {
                TextFieldParser parser = new TextFieldParser(translationFileName);
                parser.HasFieldsEnclosedInQuotes = true;
                parser.TextFieldType = FieldType.Delimited;
                // With quoted fields enabled, a quoted value can contain commas as well as the
                // "#COMMA#" escape.
                parser.SetDelimiters(",");
                while (!parser.EndOfData)
                {
                    //Process row
                    string[] fields = parser.ReadFields();
                    string key = fields.First();
                    string value = fields.Last();

                    key = key.Replace("#COMMA#", ",");
                    value = value.Replace("#COMMA#", ",");
                    
                    // A repeated key makes Add throw; the catch shows a message and the rows read
                    // before it are still returned.
                    dictionary.Add(key, value);
                }

                parser.Close();
            }
            catch (Exception ex)
            {
                // Any parse failure, including a missing file, ends reading here and yields the
                // rows gathered so far, possibly none.
                MessageBox.Show("Error creating text file: " + ex.Message);
            }
            
            return dictionary;
        }

        /// <summary>
        /// For each (key, English text) pair, finds the Russian value whose key is equal. It
        /// returns (key, Russian, English) triples, with unmatched texts added once as ("RULE SET",
        /// "RU_MISSING_" + text, text).
        /// </summary>
        private List<Tuple<string, string, string>> AddInTargetLanguageTranslations(Dictionary<string, string> targetLanguageKeyValues,
                                                                                    List<Tuple<string, string>> commonKeyAFLookups)
        {
            List<Tuple<string, string, string>> targetLanguageRollup = new List<Tuple<string, string, string>>();

            foreach (Tuple<string, string> tuple in commonKeyAFLookups)
            {
                bool found = false;
                foreach (KeyValuePair<string, string> pair in targetLanguageKeyValues)
                {
                    // A pair marked "NOT COMMON KEYED" only matches if the Russian table has a key
                    // with that exact name.
                    if (pair.Key == tuple.Item1)
                    {
                        Tuple<string, string, string> addTuple = new Tuple<string, string, string>(pair.Key, pair.Value, tuple.Item2);
                        targetLanguageRollup.Add(addTuple);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    var notFound = new Tuple<string, string, string>("RULE SET", $@"RU_MISSING_{tuple.Item2}", tuple.Item2);
                    // Duplicate checks apply only to placeholders and compare English text against
                    // every triple so far, matched or not; matched triples can repeat.
                    var alreadyAdded = AlreadyAdded(targetLanguageRollup, notFound);
                    if (!alreadyAdded)
                    {
                        targetLanguageRollup.Add(notFound);
                    }
                }
            }

            // OrderBy is stable, so each group keeps its original order; false sorts before true,
            // which places "RULE SET" last.
            targetLanguageRollup = targetLanguageRollup.OrderBy(item => item.Item1 == "RULE SET").ToList(); //we want the not matched down at the bottom.

            return targetLanguageRollup;
        }

        /// <summary>
        /// Matches each English text to the first English table entry with an identical value. When
        /// several keys share that value, the dictionary's enumeration order decides which key is
        /// used.
        /// </summary>
        private List<Tuple<string, string>> AddInStringTableKeysValueMatches(List<Tuple<string, string>> afStringENLookups, Dictionary<string, string> allENKeyValues)
        {
            List<Tuple<string, string>> commonKeyAFLookups = new List<Tuple<string, string>>();

            foreach (var tuple in afStringENLookups)
            {
                bool found = false;
                foreach (KeyValuePair<string, string> pair in allENKeyValues)
                {
                    if (pair.Value == tuple.Item2)
                    {
                        Tuple<string, string> addTuple = new Tuple<string, string>(pair.Key, tuple.Item2);
                        commonKeyAFLookups.Add(addTuple);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // Unmatched texts are kept so they can still be translated through the CSV
                    // document.
                    var addTuple = new Tuple<string, string>("NOT COMMON KEYED", tuple.Item2);
                    commonKeyAFLookups.Add(addTuple);
                }
            }

            // A stable sort, as in AddInTargetLanguageTranslations, so both groups keep their
            // collection order.
            commonKeyAFLookups = commonKeyAFLookups.OrderBy(item => item.Item1 == "NOT COMMON KEYED").ToList(); //we want the not matched down at the bottom.
            
            return commonKeyAFLookups;
        }

        /// <summary>
        /// Merges the core and client resource files for one language. "ru" chooses the Russian
        /// captions and any other value the English ones. A file that is not chosen contributes no
        /// entries.
        /// </summary>
        private Dictionary<string, string> GetExistingLanguageStringTableKeyValues(string culture)
        {
            string coreResourceFile;
            string clientResourceFile;

            if (culture == "ru")
            {
                coreResourceFile = UI.ShowOpenDialog("Core Russian Resource File (*.resx)|*.resx", "Core Russian String Table Resource File.");
                clientResourceFile = UI.ShowOpenDialog("Client Russian Resource File (*.resx)|*.resx", "Client Russian String Table Resource File.");
            }
            else
            {
                coreResourceFile = UI.ShowOpenDialog("Core English Resource File (*.resx)|*.resx", "Core English String Table Resource File.");
                clientResourceFile = UI.ShowOpenDialog("Client English Resource File (*.resx)|*.resx", "Client English String Table Resource File.");
            }

            Dictionary<string, string> clientKeyValues = new Dictionary<string, string>();
            Dictionary<string, string> coreKeyValues = new Dictionary<string, string>();

            if (coreResourceFile.IsNotNullOrEmpty())
            {
                coreKeyValues = ResourceKeyValues(coreResourceFile);
            }

            if (clientResourceFile.IsNotNullOrEmpty())
            {
                clientKeyValues = ResourceKeyValues(clientResourceFile);
            }

            // On a key present in both files the core value is kept and the client value dropped.
            foreach (KeyValuePair<string, string> clientKeyValue in clientKeyValues)
            {
                if (!coreKeyValues.ContainsKey(clientKeyValue.Key))
                {
                    coreKeyValues.Add(clientKeyValue.Key, clientKeyValue.Value);
                }
            }

            return coreKeyValues;
        }

        /// <summary>
        /// Linear scan that reports whether any triple already has the same English text (Item3).
        /// </summary>
        private static bool AlreadyAdded(List<Tuple<string, string, string>> targetLanguageRollup, Tuple<string, string, string> notFound)
        {
            var duplicateFound = false;
            foreach (Tuple<string, string, string> eachItem in targetLanguageRollup)
            {
                if (eachItem.Item3 == notFound.Item3)
                {
                    duplicateFound = true;
                    break;
                }
            }

            return duplicateFound;
        }

        /// <summary>
        /// Returns every file directly in the chosen folder, whatever its extension; all of them
        /// are later loaded as XML.
        /// </summary>
        private List<string> GetAllRulesetFiles()
        {
            var yosemiteSetpointRulesetsPath = ShowFolderChoiceDialog();
            List<string> files = new List<string>();

            if (yosemiteSetpointRulesetsPath.IsNotNullOrEmpty())
            {
                files = Directory.GetFiles(yosemiteSetpointRulesetsPath).ToList();
            }

            return files;
        }

        private string ShowFolderChoiceDialog()
        {
            var folderBrowserDlg = new FolderBrowserDialog();
            folderBrowserDlg.Description = @"Select the directory containing your rull set files.";
            folderBrowserDlg.ShowNewFolderButton = false;
            folderBrowserDlg.RootFolder = Environment.SpecialFolder.MyComputer;
            var folderBrowserDlgResult = folderBrowserDlg.ShowDialog();

            // The selected path is returned whatever button closed the dialog; GetAllRulesetFiles
            // treats an empty path as no folder chosen.
            return folderBrowserDlg.SelectedPath;
        }

        /// <summary>
        /// Applies ReplaceChildElements to each matched element; the changes are made in the loaded
        /// document, which the caller saves.
        /// </summary>
        private void ReplaceDescendants(XmlNodeList elemList, List<Tuple<string, string, string>> replacements, params string[] tags)
        {
            for (var i = 0; i < elemList.Count; i++)
            {
                ReplaceChildElements(elemList[i], replacements, tags);
            }
        }

        /// <summary>
        /// Concatenates the texts of all matched elements in list order.
        /// </summary>
        private List<Tuple<string, string>> GetDescendants(XmlNodeList elemList, params string[] tags)
        {
            List<Tuple<string, string>> tuples = new List<Tuple<string, string>>();
            for (var i = 0; i < elemList.Count; i++)
            {
                tuples.AddRange(GetChildElements(elemList[i], tags));
            }

            return tuples;
        }

        /// <summary>
        /// Only direct child elements are examined, and only those whose names appear in tags and
        /// whose text is not empty.
        /// </summary>
        private void ReplaceChildElements(XmlNode parent, List<Tuple<string, string, string>> replacements, params string[] tags)
        {
            foreach (XmlNode child in parent)
            {
                XmlElement elem = child as XmlElement;
                if (elem != null && elem.InnerText.IsNotNullOrEmpty())
                {
                    if (tags.Contains(elem.Name))
                    {
                        // All replacements are applied in one pass over the original text, so
                        // replaced text is never searched again. At each position the first
                        // matching English string wins, which is why longer ones are ordered
                        // first. The counter counts replacements that changed the text, not the
                        // number of occurrences.
                        elem.InnerText = ReplaceInOnePass(elem.InnerText, replacements);
                        // Applied after the pass to restore the excluded text.
                        Exclusions(elem);
                    }
                }
            }
        }

        /// <summary>
        /// Scans left to right. At each index it takes the first replacement whose English text
        /// matches there, appends its Russian text and skips past the match; otherwise it copies
        /// one character. With "Setpoint Name Low" and the list ordered ["Setpoint Name",
        /// "Setpoint"], index 0 matches the longer entry, so "Setpoint" alone is never applied
        /// inside it.
        /// </summary>
        private string ReplaceInOnePass(string text, List<Tuple<string, string, string>> replacements)
        {
            var result = new StringBuilder();
            var used = new HashSet<Tuple<string, string, string>>();
            var i = 0;
            while (i < text.Length)
            {
                // Empty English strings are excluded because a zero-length match would never
                // advance the index.
                var match = replacements.FirstOrDefault(r => r.Item3.Length > 0 && string.CompareOrdinal(text, i, r.Item3, 0, r.Item3.Length) == 0);
                if (match == null)
                {
                    result.Append(text[i]);
                    i++;
                }
                else
                {
                    result.Append(match.Item2);
                    // Entries whose replacement equals the source text are not counted. A
                    // placeholder whose Russian text still carries "RU_MISSING_" does count, and
                    // it writes that prefixed text into the output.
                    if (match.Item2 != match.Item3)
                    {
                        used.Add(match);
                    }
                    i += match.Item3.Length;
                }
            }

            // Each distinct triple counts once per call, however many times it matched in this
            // text.
            replacementsCount += used.Count;
            return result.ToString();
        }

        /// <summary>
        /// Runs on the whole translated text, so it also rewrites that sequence if the source text
        /// already contained it.
        /// </summary>
        private static void Exclusions(XmlElement element)
        {
            //
            // This translation was done mistakenly first and caused issues in the rule sets - so we 'unmistake' it here.
            //
            if (element.InnerText.Contains("EnumeОтношениеnSets"))
            {
                element.InnerText = element.InnerText.Replace("EnumeОтношениеnSets", "EnumerationSets");
            }
        }

        /// <summary>
        /// Returns ("NO KEY", text) for each qualifying direct child; the first item is a
        /// placeholder that the key matching ignores.
        /// </summary>
        private List<Tuple<string, string>> GetChildElements(XmlNode parent, params string[] tags)
        {
            List<Tuple<string, string>> values = new List<Tuple<string, string>>();

            foreach (XmlNode child in parent)
            {
                XmlElement elem = child as XmlElement;
                if (elem != null && tags.Contains(elem.Name) && elem.InnerText.IsNotNullOrEmpty())
                {
                    values.Add(new Tuple<string, string>("NO KEY", elem.InnerText));                    
                }
            }

            return values;
        }

        /// <summary>
        /// This method encapsulates the logic of visualizing and manipulating resource strings.. from
        /// .RESX files.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private Dictionary<string, string> ResourceKeyValues(string file)
        {
            // Assigning by indexer means a later entry with the same key overwrites an earlier one
            // instead of throwing.
            Dictionary<string, string> values = new Dictionary<string, string>();

            var reader = new ResXResourceReader(file);
            var enumerator = reader.GetEnumerator();

            foreach (DictionaryEntry ent in reader)
            {
                // Non-string resources are stored as whatever their ToString returns.
                values[ent.Key.ToString()] = ent.Value.ToString();
            }

            reader.Close();

            return values;
        }

        /// <summary>
        /// Writes one CSV per PI server of the provider's PI system, each named after the chosen
        /// file plus the server name.
        /// </summary>
        private void ExecuteExportAdapterSettings()
        {
            try
            {
                var recordFilename = UI.ShowSaveDialog("Adapter Settings as CSV", "CSV File (*.csv) |*.csv");
                if (recordFilename.IsNotNullOrEmpty())
                {
                    var psSystems = new PISystems();
                    // The PI system is looked up by the name the provider reports.
                    var piSys = psSystems[provider.GetServerName()];
                    var servers = PIServers.GetPIServers(piSys);
                    var dir = Path.GetDirectoryName(recordFilename);
                    var baseFilename = Path.GetFileNameWithoutExtension(recordFilename);
                    var extension = Path.GetExtension(recordFilename);
                    foreach (PIServer eachServer in servers)
                    {
                        // For "C:\out\Settings.csv" and a server named "PI1", the output is
                        // "C:\out\Settings_PI1.csv".
                        var piServerFilename = Path.Combine(dir, (baseFilename +"_"+eachServer.Name+extension));
                        // The system's default ANSI code page is passed to the exporter for the
                        // text it writes.
                        var piTagExporter = new PiTagExporter(eachServer, new InstrumentResolver(), Encoding.Default.CodePage);
                        piTagExporter.ExportPiTagInformation(piServerFilename, string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log($"Failed to export adapter settings.");
            }
        }

        /// <summary>
        /// Bound to ExecuteExportAdapterSettings in the constructor.
        /// </summary>
        public ICommand ExportCommand { get; set; }

        /// <summary>
        /// Bound to ExecuteGenerateLocalizedAFTemplate in the constructor.
        /// </summary>
        public ICommand GenerateLocalizedAFTemplate { get; set; }

        /// <summary>
        /// Gets or sets the generate template command.
        /// </summary>
        /// <value>
        /// The generate template command.
        /// </value>
        public ICommand ReverseKeyTemplate { get; set; }

        /// <summary>
        /// Gets or sets the list assets command.
        /// As a result of a bug where Apply Ruleset Templates to Assets only looks at Root,
        /// there is a need to be able to list what it sees.
        /// </summary>
        /// <value>
        /// The list asses command.
        /// </value>
        public ICommand ListAssets { get; set; }

        /// <summary>
        /// Filter given to the base view model; only locations whose asset type is Rack pass, and
        /// the alias is ignored.
        /// </summary>
        private static bool WhereIsRackLocation(Location location, string alias)
        {
            return location.AssetType == NormevexAFElementType.Rack;
        }

        /// <summary>
        /// This command will be used to aid in the debugging of multiple
        /// sub assets that may be located under Analyzer (aka root).
        /// We want to help debug this 'bug' that was documented during the 
        /// code base upgrade to 8.0
        /// </summary>
        private void ExecuteListAssets()
        {
            // An empty id is passed together with the Asset type, and every returned element is
            // listed by its name and path.
            var assets = provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.Asset);

            var sb = new StringBuilder();
            if (assets.Any())
            {
                foreach (var eachAssetFound in assets)
                {
                    sb.AppendLine(eachAssetFound.NameAndPath);
                }
            }
            else
            {
                // An empty result is reported in the message box, so the command always shows one.
                sb.AppendLine($"No assets found -- using root as only asset");
            }

            MessageBox.Show(sb.ToString());
        }
    }
}
