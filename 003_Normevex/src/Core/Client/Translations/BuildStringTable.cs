/*
 * Produces translation files on the desktop from a string table, the store's entity names and
 * existing translations. ExecuteBuildTranslationDocument converts the string table with an XSLT
 * into a version-named CSV and appends one row per distinct entity name. It then loads key=value
 * translations with GetTranslatedValues and passes everything to MergeTranslations, which appends
 * rows with any known translation filled in to a ToTranslate CSV. ExecuteBuildResgenInputStrings
 * reads a worksheet CSV and appends key=value lines to a per-language text file. Every field read
 * goes through ReadFields, and every StreamWriter opens its file in append mode, so earlier output
 * is kept.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Xsl;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Microsoft.VisualBasic.FileIO;
using FileSystemExtensions = Normevex.Core.Extensions.FileSystemExtensions;
using StreamReader = System.IO.StreamReader;

namespace Normevex.Core.Client.Translations
{
  public class BuildStringTable
  {
    #region fields

    /// <summary>
    /// Source of the entity records whose names are added to the translation document; only
    /// ExecuteBuildTranslationDocument reads it.
    /// </summary>
    private readonly IStore store;

    #endregion fields

    #region constructors

    public BuildStringTable(IStore store)
    {
      this.store = store;
    }

    #endregion constructors

    #region methods

    #region private methods

    /// <summary>
    /// Reads the parser's next row; a MalformedLineException is passed to AtWarning and turned into
    /// an empty array, so the caller's field loop adds nothing for that line instead of aborting
    /// the whole file.
    /// </summary>
    private static string[] ReadFields(TextFieldParser parser)
    {
      try
      {
        return parser.ReadFields();
      }
      catch (MalformedLineException ex)
      {
        ex.Message.AtWarning();
        return Array.Empty<string>();
      }
    }

    #endregion private methods

    #region public methods

    /// <summary>
    /// Takes, from each group of four fields, the first as key and the third as value, so a row
    /// written by MergeTranslations (key, second field, known translation, third field, empty)
    /// yields key=translation.
    /// </summary>
    public void ExecuteBuildResgenInputStrings(string go)
    {
      // The non-short-circuit & shows all three dialogs even when an earlier one is cancelled;
      // success is true only if all three were confirmed.
      var success = UI.ShowInputDialog("Enter the version number you are translating.", "Version", "3.0", out var version)
                    &
                    UI.ShowInputDialog("Enter the CSV translation document.", "Translation Worksheet", "Iteration1.txt", out var sourceTable)
                    &
                    UI.ShowInputDialog("Enter the language you are translating to.", "Language", "Russian", out var dialect);

      if (!success)
      {
        return;
      }

      var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

      // The output name combines the entered language and version, so each language and version
      // pair gets its own file.
      var destinationTable = dialect + "StringsV".AppendAfter(version) + "Master.txt";

      if (File.Exists(Path.Combine(desktopPath, sourceTable)).Not())
      {
        MessageBox.Show("Directory: " + desktopPath + " does not contain specified translations file: ".AppendAfter(sourceTable));
        return;
      }

      // Append mode means running the command again for the same language and version adds the
      // lines again; the duplicate check below only covers a single run.
      using (var sw = new StreamWriter(File.Open(Path.Combine(desktopPath, destinationTable), FileMode.Append, FileAccess.Write)))
      {
        try
        {
          var parser = new TextFieldParser(Path.Combine(desktopPath, sourceTable));
          parser.HasFieldsEnclosedInQuotes = true;
          parser.TextFieldType = FieldType.Delimited;
          var entries = new Dictionary<string, Tuple<string, string>>();

          parser.SetDelimiters(new[] { "," });
          while (!parser.EndOfData)
          {
            //Processing row
            var fields = ReadFields(parser);
            // cntr counts fields within a group of four and restarts on each row, so a group never
            // spans two rows and a trailing partial group is dropped.
            var cntr = 0;
            var groupFields = new List<string>();
            foreach (var field in fields)
            {
              cntr += 1;
              // The fourth field closes the group: cntr resets to 0, so the switch below ignores
              // this field and the fifth field starts the next group at 1. Example: a,b,c,d writes
              // a=c.
              if (cntr == 4)
              {
                cntr = 0;

                // Keys are compared lowercased, so after Save is written a later SAVE is skipped
                // and the first spelling and value win; a group with an empty key or empty value
                // is not written. Only the dictionary's keys are used.
                if (!entries.ContainsKey(groupFields[0].ToLower()) && groupFields[0].IsNotNullOrEmpty() && groupFields[1].IsNotNullOrEmpty())
                {
                  sw.WriteLine(groupFields[0] + "=" + groupFields[1]);
                  entries.Add(groupFields[0].ToLower(), new Tuple<string, string>(string.Empty, string.Empty));
                }

                groupFields.Clear();
              }

              switch (cntr)
              {
                case 1:
                  groupFields.Insert(0, field);
                  break;

                case 3:
                  groupFields.Insert(1, field);
                  break;
              }
            }
          }

          parser.Close();
        }
        catch (Exception ex)
        {
          MessageBox.Show("Error creating text file: " + ex.Message);
        }
      }
    }

    /// <summary>
    /// Builds the translation worksheet; isCms chooses ToTranslateCORE.csv over ToTranslateMPS.csv
    /// as the file that finally receives the merged rows.
    /// </summary>
    public void ExecuteBuildTranslationDocument(string stringTableFileName, bool isCms = false)
    {
      var items = new List<Record>();
      items.Append(store.All(new ModuleType()))
        .Append(store.All(new ChannelType()))
        .Append(store.All(new Measurement()))
        .Append(store.All(new Channel()))
        .Append(store.All(new Template()))
        .Append(store.All(new Transducer()))
        .Append(store.All(new Unit()))
        .Append(store.All(new ModbusGroup()));

      var entries = new Dictionary<string, KeyValuePair<string, string>>();
      // Records whose cleaned names give the same key share one entry: their type names are joined
      // without repeats, e.g. a Channel then a Unit with the same key give "Channel, Unit", and
      // the stored Name is that of the last such record.
      foreach (var item in items)
      {
        string name = ((dynamic) item).Name;
        var entityKeyValue = name.RemoveSpecialCharacters("Gen_");

        KeyValuePair<string, string> optionPair;
        var types = entries.TryGetValue(entityKeyValue, out optionPair)
          ? optionPair.Value.Contains(item.GetType().Name) ? optionPair.Value : optionPair.Value + ", " + item.GetType().Name
          : item.GetType().Name;

        entries[entityKeyValue] = new KeyValuePair<string, string>((string)((dynamic)item).Name, types);
      }

      string desktopPath;
      string applicationDirPath;
      string applicationSourcesDirPath;

      var exeLocation = Assembly.GetExecutingAssembly().Location;

      desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      // The worksheet's XSLT and the string table it exports ship beside the program: the Core
      // project copies both to the build output folder.
      applicationDirPath = exeLocation.UpOneDirectory();
      // Both variables hold the same folder, so the two Directory.Exists checks below test one
      // directory.
      applicationSourcesDirPath = applicationDirPath;

      var success = UI.ShowInputDialog("Enter the file name of the text file containing the key value translations.", "Provide Translations File Name", "RU_CORE_STRINGS_MASTER.txt", out var translationTable);
      if (!success)
      {
        MessageBox.Show("Operation canceled.");
        return;
      }

      if (File.Exists(Path.Combine(desktopPath, translationTable)).Not())
      {
        MessageBox.Show("Directory: " + desktopPath + " does not contain specified translations file: ".AppendAfter(translationTable));
        return;
      }

      if (Directory.Exists(applicationSourcesDirPath).Not())
      {
        MessageBox.Show("Directory: " + applicationSourcesDirPath + " does not exist relative to the executing assembly. If running MPS or CMS then ensure you run Normevex.Client.exe or Normevex.Client.CMS.exe from the Debug folder to ensure folders and file dependencies exist.");
        return;
      }

      if (Directory.Exists(applicationDirPath).Not())
      {
        MessageBox.Show("Directory: " + applicationDirPath + " does not exist relative to the executing assembly. Run Normevex.Client.exe or Normevex.Client.CMS.exe from the Debug folder to ensure folders and file dependencies exist.");
        return;
      }
        
      var successInit = UI.ShowInputDialog("Enter the version number you are translating.", "Version", "3.0", out var version);
      if (!successInit)
      {
        MessageBox.Show("Operation canceled.");
        return;
      }

      var currentDbVersionStringsTable = "EnglishStringsV".AppendAfter(version) + "Master.csv";
      var existingTable = isCms ? "ToTranslateCORE.csv" : "ToTranslateMPS.csv";
      var question = "Do you want to include all strings in the translation document? " + Environment.NewLine +
                     "Selecting NO will only include un-translated strings. " + Environment.NewLine +
                     "Selecting YES will include translated and un-translated strings.";
      const string caption = "Include translated strings?";

      // Yes keeps every row in MergeTranslations; No keeps only rows whose key has no entry in the
      // translations file.
      var includeAllStrings = MessageBox.Show(question, caption, MessageBoxButton.YesNo) == MessageBoxResult.Yes;

      var xslCompiledTransform = new XslCompiledTransform();
      xslCompiledTransform.Load(Path.Combine(applicationDirPath, "exportcsv.xslt"));
      // Transform with a results file name writes that file afresh, so any earlier CSV for the
      // same version is replaced before the entity rows are appended to it.
      xslCompiledTransform.Transform(Path.Combine(applicationSourcesDirPath, stringTableFileName), Path.Combine(desktopPath, currentDbVersionStringsTable));

      using (var sw = new StreamWriter(File.Open(Path.Combine(desktopPath, currentDbVersionStringsTable), FileMode.Append, FileAccess.Write)))
      {
        foreach (var entry in entries)
        {
          // Each entity becomes key,"Name","types", with a trailing empty fourth field, which is
          // what makes MergeTranslations emit the row when it reaches that field.
          sw.WriteLine(entry.Key + ",\"" + entry.Value.Key + "\",\"" + entry.Value.Value + "\",");
        }
      }

      var knownTranslations = GetTranslatedValues(desktopPath, translationTable);
      // The freshly built version CSV goes in as MergeTranslations' existingTable and the
      // ToTranslate file as its destinationTable, so rows are read from the former and appended to
      // the latter.
      MergeTranslations(desktopPath, includeAllStrings, knownTranslations, currentDbVersionStringsTable, existingTable);
    }

    /// <summary>
    /// Loads key=value lines into a dictionary, one entry per pair of fields, keeping the first
    /// occurrence of a key with exact-case comparison. On an error the message is shown and the
    /// entries read so far are returned.
    /// </summary>
    public Dictionary<string, string> GetTranslatedValues(string path, string translatedTable)
    {
      var entries = new Dictionary<string, string>();
      try
      {
        var parser = new TextFieldParser(Path.Combine(path, translatedTable));
        parser.TextFieldType = FieldType.Delimited;
        parser.SetDelimiters("=");
        while (!parser.EndOfData)
        {
          //Processing row
          var fields = ReadFields(parser);
          var cntr = 0;
          var groupFields = new List<string>();
          foreach (var field in fields)
          {
            cntr += 1;
            switch (cntr)
            {
              case 1:
                groupFields.Insert(0, field);
                break;

              case 2:
                groupFields.Insert(1, field);
                // A second '=' on a line starts a new pair: a=b=c adds a with value b, and c
                // remains an incomplete pair that is dropped when the row ends.
                cntr = 0;

                if (!entries.ContainsKey(groupFields[0]))
                {
                  entries.Add(groupFields[0], groupFields[1]);
                }

                groupFields.Clear();
                break;
            }
          }
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error: " + ex.Message);
      }

      return entries;
    }

    /// <summary>
    /// Reads existingTable row by row and appends one worksheet row per group of four fields to
    /// destinationTable, with the key's known translation placed in the third column.
    /// </summary>
    public void MergeTranslations(string path, bool includeAllStrings, Dictionary<string, string> knownTranslations, string existingTable, string destinationTable)
    {
      try
      {
        using (var sw = new StreamWriter(File.Open(Path.Combine(path, destinationTable), FileMode.Append, FileAccess.Write)))
        {
          var parser = new TextFieldParser(Path.Combine(path, existingTable)) { TextFieldType = FieldType.Delimited };

          parser.SetDelimiters(new[] { "," });
          while (!parser.EndOfData)
          {
            //Processing row
            var fields = ReadFields(parser);
            var cntr = 0;
            var groupFields = new List<string>();
            foreach (var field in fields)
            {
              cntr += 1;
              switch (cntr)
              {
                case 1:
                  groupFields.Insert(0, field);
                  break;

                case 2:
                  groupFields.Insert(1, field);
                  break;

                case 3:
                  groupFields.Insert(2, field);
                  break;

                // Only the arrival of a fourth field writes the group; that field's own value is
                // discarded, and a row with fewer than four fields writes nothing.
                case 4:
                  cntr = 0;
                  var fieldKey = groupFields[0];
                  string fieldValue;

                  // With no translation, fieldValue is null and the concatenation writes an empty
                  // quoted field, e.g. Save,"Save","","Channel",. Lookups are case-sensitive,
                  // unlike the lowercased keys in ExecuteBuildResgenInputStrings.
                  var alreadyTranslated = knownTranslations.TryGetValue(fieldKey, out fieldValue);

                  var entry = groupFields[0] + ",\"" + groupFields[1] + "\",\"" + fieldValue + "\",\"" + groupFields[2] + "\"" + ",";
                  if (includeAllStrings)
                  {
                    sw.WriteLine(entry);
                  }
                  else if(alreadyTranslated.Not())
                  {
                    sw.WriteLine(entry);
                  }
                  break;
              }
            }
          }

          parser.Close();
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error: " + ex.Message);
      }
    }

    #endregion public methods

    #endregion methods
  }
}
