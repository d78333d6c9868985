/*
 * Exports plots for a single bookmark. Argument strings supply a template path and the bookmark
 * text. The views come from the bookmark manager for a matching bookmark location, and the
 * template is copied to the output path before the base writer opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
namespace Normevex.Client.CMS.Reports
{
    public class ExportBookmarkedPlots : ExportPlotsCommand
    {
        private readonly BookmarkManager bookmarkManager;
        private string bookmark = "";

        public ExportBookmarkedPlots(IStore store, ResourceService resources, TimeViewModel time, BookmarkManager bmManager)
            : base(store, resources, time, 12.0)
        {
            Command = CmsCommands.GenerateReport;
            NameId = "CreateReport";
            bookmarkManager = bmManager;
        }

        protected override List<PlotRecordView> GetPlots()
        {
            //Get the root
            var root = Core.Client.Helpers.All.AllStores[Stores.AssetClassificationAttribute].All<Location>(new Location()).First();
            // Picks the first bookmark location in this command's store whose user name contains
            // the bookmark text. If none matches, null is passed on together with the root.
            return bookmarkManager.RetrieveViews(Store.All<Location>(new Location()).FirstOrDefault(l => l.IsBookmarkLocation && l.UserName.Contains(bookmark)),root);

        }

        protected override IDisposable InitializeWriter()
        {
            // The template is copied to the output path before the writer opens, replacing
            // any existing output file.
            if(!string.IsNullOrEmpty(TemplateFile))
                File.Copy(TemplateFile, OutputFile, true);
            return base.InitializeWriter();
        }
        protected override void ProcessArguments(object arguments)
        {
            // Any argument other than a List<string> is ignored, so the template and bookmark keep
            // their current values.
            if (!(arguments is List<string> args))
                return;

            foreach (var arg in args)
            {
                // The match uses Contains, not a prefix test. The value is the text between the
                // first and second '=', so "Bookmark=Pump=A" yields "Pump". A later argument
                // overwrites an earlier one.
                if (arg.Contains("TemplateFile="))
                    TemplateFile = arg.Split('=').Skip(1).First();

                if (arg.Contains("Bookmark="))
                    bookmark = arg.Split('=').Skip(1).First();
            }
        }
    }
}
