/*
 * Describes one CSV row that names an item by name, path and Id, together with a pair of search
 * and replace strings.
 */
using CsvHelper.Configuration;
using System;

namespace Normevex.Core.Domain.CMS
{
    public class ConfigCsvItem
    {
        public string Name { get; set; }
        public string FullNameAndPath { get; set; }
        public Guid Id { get; set; }
        public string SearchString { get; set; }
        public string ReplaceString { get; set; }
    }

    /// <summary>
    /// Binds each property to the CSV header of the same spelling, so renaming a property leaves
    /// the expected header unchanged.
    /// </summary>
    public class ConfigCsvItemReadMap : ClassMap<ConfigCsvItem>
    {
        public ConfigCsvItemReadMap()
        {
            Map(m => m.Name).Name("Name");
            Map(m => m.FullNameAndPath).Name("FullNameAndPath");
            Map(m => m.Id).Name("Id");
            Map(m => m.SearchString).Name("SearchString");
            Map(m => m.ReplaceString).Name("ReplaceString");
        }
    }
}
