/*
 * Builds a UI automation identifier from a bound Plot and PlotTypes value: flag, plot type, then a
 * container name in brackets. The bracketed name depends on the plot's own Type. It is empty for
 * the two plain force-and-gas-load-and-pressure kinds, and for the _XT kind it is the first
 * container name plus a filter code. For Span it is the common prefix of all container names, and
 * otherwise the first non-empty name. Any failure returns UnsetValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters;

public class PlotAutomationIdConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (!(values is { Length: 2 } && values[0] is Plot plot && values[1] is PlotTypes type))
        {
            return DependencyProperty.UnsetValue;
        }

        try
        {
            var containerName = plot.Type switch
            {
                PlotTypes.ForceAndGasLoadAndPressure => string.Empty,
                PlotTypes.ForceAndGasLoadAndPressure_NoText => string.Empty,
                PlotTypes.ForceAndGasLoadAndPressure_XT => GetFirstNonEmptyContainerName(plot) + "_" + DetermineFilter(plot.Title) + "X",
                PlotTypes.Span => GetIntersectionOfContainerNames(plot.Containers),
                _ => GetFirstNonEmptyContainerName(plot)
            };

            var flag = plot.IsFlagged ? plot.Flag.ToString() : string.Empty;

            // The printed type is the bound values[1], which can differ from the plot.Type used
            // above.
            return string.Format("{0}{1}[{2}]", flag, type, containerName);
        }
        catch (Exception e)
        {
            e.Log($"{nameof(PlotAutomationIdConverter)} failed to convert");
        }

        return DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Computes the common prefix of all container names that is shared across the plot containers.
    /// </summary>
    private static string GetIntersectionOfContainerNames(IList<Container> plotContainers)
    {
        // Example: "Crank1A", "Crank1B" and "Crank2" give "Crank". An empty list gives an empty
        // string, and a null list throws, so Convert returns UnsetValue.
        return plotContainers.Aggregate(plotContainers.FirstOrDefault()?.Name ?? string.Empty, 
            (common, container) => string.Concat(common.TakeWhile((c, i) => i < container.Name.Length && c == container.Name[i])));
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return null;
    }

    private static string GetFirstNonEmptyContainerName(Plot plot)
    {
        // With no matching container, or a null list, the name is "default".
        return plot.Containers?.FirstOrDefault(c => c.Name.IsNotNullOrEmpty())?.Name ?? "default";
    }

    private static string DetermineFilter(string plotTitle)
    {
        // Splitting a non-null title always yields at least one part, so the empty result comes
        // only from a null title; "2X Peak" gives "2", "Overall" gives "N".
        var titleParts = plotTitle?.Split('X') ?? Array.Empty<string>();

        return titleParts.Length > 0
            ? titleParts[0].Trim() switch
            {
                "1" => "1",
                "2" => "2",
                _ => "N"
            }
            : string.Empty;
    }
}
