/*
 * Computes derived time series by evaluating NCalc formulas whose inputs are other time series.
 * Data items are matched to cache elements, then split into formulas, whose attribute holds
 * formula text, and parameters. Each formula gets an Expression whose parameter values are the
 * parameter series' point lists, and its own series is emptied to receive results. Each expression
 * is then expanded into one parameter set per point index and evaluated once per set, and each
 * result is appended to the formula's series. The steps must run in this order because later steps
 * reuse the Expression instances as dictionary keys and reset their parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using NCalc;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Public entry is RunExpressions; results are written into the TimeSeriesData objects passed
    /// in rather than returned.
    /// </summary>
    public class DataSourceExpressionEvaluator
    {
        /// <summary>
        /// Marker that identifies an attribute as formula text; it is also stripped from the text
        /// before NCalc parses it.
        /// </summary>
        private static string formulaPrefix = "formula=";

        /// <summary>
        /// The run expressions.
        /// </summary>
        /// <param name="cacheElements">
        /// The cache elements.
        /// </param>
        /// <param name="data">
        /// The data.
        /// </param>
        public void RunExpressions(IList<CacheId> cacheElements, IList<TimeSeriesData> data)
        {
            // Order matters: expansion reads each expression's point lists, and execution then
            // replaces them with scalars before looking up the target series by the same
            // Expression instance.
            var expressionComponents = GetExpressionComponents(cacheElements, data);
            var expressionUnexpandedParametersWithData = CreateExpressionUnexpandedParametersWithData(expressionComponents);
            var expandedExpressions = ExpandExpressions(expressionUnexpandedParametersWithData.Keys.ToList());
            ExecuteAndStoreExpressionResults(expandedExpressions, expressionUnexpandedParametersWithData);
        }

        /// <summary>
        /// Pairs every non-null data item with every cache element that IsSameId accepts, so one
        /// item can produce several components; the tuple holds associated id, key, data, cache
        /// element and kind.
        /// </summary>
        private List<Tuple<Guid, string, TimeSeriesData, CacheId, ExpressionComponentType>> GetExpressionComponents(IList<CacheId> cacheElements, IList<TimeSeriesData> data)
        {
            var expressionComponents = new List<Tuple<Guid, string, TimeSeriesData, CacheId, ExpressionComponentType>>();

            var notNullData = data.Where(item => item != null);

            foreach (var dataItem in notNullData)
            {
                foreach (var cacheElement in cacheElements)
                {
                    if (cacheElement.IsSameId(dataItem))
                    {
                        string key;
                        // Contains rather than a prefix test, so the marker anywhere in the
                        // attribute makes the item a formula.
                        if (dataItem.Attribute.Contains(formulaPrefix))
                        {
                            key = dataItem.Attribute;
                            expressionComponents.Add(new Tuple<Guid, string, TimeSeriesData, CacheId, ExpressionComponentType>(cacheElement.AssociatedId, key, dataItem, cacheElement, ExpressionComponentType.Formula));
                        }
                        else
                        {
                            // Parameters are keyed by cache element name, which the next step
                            // expects as "formulaElementName:parameterName".
                            key = cacheElement.Name;
                            expressionComponents.Add(new Tuple<Guid, string, TimeSeriesData, CacheId, ExpressionComponentType>(cacheElement.AssociatedId, key, dataItem, cacheElement, ExpressionComponentType.Parameter));
                        }
                    }
                }
            }

            return expressionComponents;
        }

        /// <summary>
        /// Builds one Expression per formula that has at least one matching parameter, mapped to
        /// the series that will hold its results.
        /// </summary>
        private Dictionary<Expression, TimeSeriesData> CreateExpressionUnexpandedParametersWithData(List<Tuple<Guid, string, TimeSeriesData, CacheId, ExpressionComponentType>> expressionComponents)
        {
            var expressionDataLookup = new Dictionary<Expression, TimeSeriesData>();
            // Filter lists on formula or parameter
            var formulas = expressionComponents
                .Select(item => item)
                .Where(item => item.Item5 == ExpressionComponentType.Formula)
                .ToList();
            var formulaParameters = expressionComponents
                .Select(item => item)
                .Where(item => item.Item5 == ExpressionComponentType.Parameter)
                .ToList();
            foreach (var el in formulas)
            {
                FormulaParameters formula = null;
                var associatedId = el.Item1;
                var formulaText = el.Item2;
                var data = el.Item3;
                var elementName = el.Item4.Name;

                foreach (var item in formulaParameters)
                {
                    var parameterId = item.Item1;
                    // A parameter belongs to a formula only when its name has exactly one colon,
                    // the part before it equals the formula's element name and the associated ids
                    // match; for "Pump1:Flow Rate" the parameter is named "Flow Rate".
                    var nameParts = item.Item4.Name.Split(':');
                    if (nameParts.Length == 2)
                    {
                        var parameterName = nameParts.First();
                        var elmName = nameParts.Last();
                        if (parameterName==elementName &&
	                        parameterId==associatedId)
                        {
                            var parameterData = item.Item3;
                            // Created only on the first match, so a formula with no matching
                            // parameters stays null and is skipped at the null check below.
                            if (formula == null) formula = new FormulaParameters(formulaText);
                            formula.Parameters.Add(elmName, parameterData);
                        }
                    }
                }

                var formulaAndParams = FormatFormulasAndParameters(formula);
                if (formulaAndParams != null)
                {
                    var parsedFormula = formulaAndParams.Item1;
                    var parsedParameters = formulaAndParams.Item2;
                    var expression = new Expression(parsedFormula);
                    foreach (var parsedParameter in parsedParameters)
                    {
                        expression.Parameters.Add(parsedParameter.Key, parsedParameter.Value.Points);
                    }

                    // Clears the formula's own series so that evaluated results become its only
                    // points and timestamps restart from the current time.
                    data.Points.Clear();
                    expressionDataLookup.Add(expression, data);
                }
            }

            return expressionDataLookup;
        }

        /// <summary>
        /// Returns null for a formula without parameters; otherwise names containing spaces are
        /// rewritten so NCalc can parse them as identifiers.
        /// </summary>
        private Tuple<string, List<KeyValuePair<string, TimeSeriesData>>> FormatFormulasAndParameters(FormulaParameters formulaToParameters)
        {
            if (formulaToParameters == null)
            {
                return null;
            }

            var initialFormulaText = formulaToParameters.FormulaText;
            var parametersWithSpaces = formulaToParameters.Parameters.ToList().FindAll(str => str.Key.Contains(" "));
            var parametersWithoutSpaces = formulaToParameters.Parameters.ToList().FindAll(str => !str.Key.Contains(" "));
            var formatResult = FormatFormulaAndParams(initialFormulaText, parametersWithSpaces);
            var formattedFormula = formatResult.Item1;
            var formattedParameters = formatResult.Item2;
            formattedParameters.Append(parametersWithoutSpaces);
            return new Tuple<string, List<KeyValuePair<string, TimeSeriesData>>>( formattedFormula, formattedParameters);
        }

        /// <summary>
        /// Example: "formula=log(Flow Rate)" with parameter "Flow Rate" becomes "log(Flow_Rate)"
        /// keyed "Flow_Rate", then "Log10(Flow_Rate)" after the function names are mapped to
        /// NCalc's spelling.
        /// </summary>
        private Tuple<string, List<KeyValuePair<string, TimeSeriesData>>> FormatFormulaAndParams(string formulaText, List<KeyValuePair<string, TimeSeriesData>> parameters)
        {
            var updatedParameters = new List<KeyValuePair<string, TimeSeriesData>>();
            var updatedFormula = formulaText;
            foreach (var parameter in parameters)
            {
                var originalKey = parameter.Key;
                var data = parameter.Value;
                var updatedKey = originalKey.Replace(" ", "_");
                updatedFormula = updatedFormula.Replace(originalKey, updatedKey);
                updatedParameters.Add(new KeyValuePair<string, TimeSeriesData>(updatedKey, data));
            }
            updatedFormula = updatedFormula.Replace(formulaPrefix, "");
            updatedFormula = updatedFormula.Replace("log", "Log10");
            updatedFormula = updatedFormula.Replace("pow", "Pow");
            return new Tuple<string, List<KeyValuePair<string, TimeSeriesData>>>(updatedFormula, updatedParameters);
        }

        /// <summary>
        /// Produces one parameter set per point index of each expression, all sharing the same
        /// Expression instance.
        /// </summary>
        private List<Tuple<Expression, ExpandedParameters>> ExpandExpressions(List<Expression> expressions)
        {
            var expandedExpressions = new List<Tuple<Expression, ExpandedParameters>>();
            foreach (var expression in expressions)
            {
                var countOfEvaluations = 0;
                if (expression.Parameters.Count > 0)
                {
                    // The number of evaluations is the longest parameter point list, counted
                    // before nulls are removed.
                    countOfEvaluations = expression.Parameters.Max(param => (param.Value as IList<NormevexValue>).Count);
                }
                countOfEvaluations.Times(index =>
                {
                    var expandedParameters = new Tuple<Expression, ExpandedParameters>(expression, new ExpandedParameters());
                    foreach (var parameter in expression.Parameters)
                    {
                        // Nulls are dropped, so indexes refer to positions among the non-null
                        // points; a parameter with no non-null points is left out of that set.
                        var items = (parameter.Value as IList<NormevexValue>).Where(item => item != null).ToList();
                        if (items.Count > 0)
                        {
                            // A shorter series repeats its last value: with A at 3 points and B at
                            // 1, index 2 uses A[2] and B[0].
                            if (items.ElementAtOrDefault(index) != null)
                            {
                                expandedParameters.Item2.Items.Add(new Tuple<string, double>(parameter.Key, items[index].DataValue));
                            }
                            else
                            {
                                expandedParameters.Item2.Items.Add(new Tuple<string, double>(parameter.Key, items.Last().DataValue));
                            }
                        }
                    }
                    expandedExpressions.Add(expandedParameters);
                });
            }
            return expandedExpressions;
        }

        /// <summary>
        /// Evaluates each parameter set in turn and appends the result to the series mapped to the
        /// expression.
        /// </summary>
        private static void ExecuteAndStoreExpressionResults(List<Tuple<Expression, ExpandedParameters>> expansions, Dictionary<Expression, TimeSeriesData> expressionDataLookup)
        {
            var updatedData = new List<TimeSeriesData>();

            foreach (var expansion in expansions)
            {
                var expr = expansion.Item1;
                // The point-list parameters are replaced by the scalar values of this set, which
                // is why the expression is reused for each index.
                expr.Parameters.Clear();
                foreach (var exprItem in expansion.Item2.Items)
                {
                    expr.Parameters[exprItem.Item1] = exprItem.Item2;
                }

                object result=null;
                try
                {
                    result = expr.Evaluate();
                }
                catch (Exception ex)
                {
                    var msg = @"Error evaluating formula with nCalc: "+ex.Message;
                    Log.AtError(msg);
                    // Any evaluation error is logged and rethrown, stopping the remaining
                    // evaluations.
                    throw new Exception(msg, ex);
                }
                var resultData = expressionDataLookup[expr];
                // Results are spaced one second after the series' last point; the first result on
                // a cleared series takes DateTime.Now, so three results land at now, now+1s and
                // now+2s.
                var lastPointTime = resultData.Points.ElementAtOrDefault(resultData.Points.Count - 1);
                var time = DateTime.Now;
                if (lastPointTime != null)
                {
                    time = lastPointTime.TimeValue.AddSeconds(1);
                }
                // A null result adds no point, but later results still advance one second from the
                // last stored point.
                if (result != null)
                {
                    var item = new NormevexValue(time, Convert.ToDouble(result),(uint)DataStatus.Valid);
                    resultData.Points.Add(item);
                }
                updatedData.Add(resultData);
            }
        }

        /// <summary>
        /// One evaluation's scalar parameter values as name/value pairs.
        /// </summary>
        private class ExpandedParameters
        {
            public ExpandedParameters()
            {
                this.Items = new List<Tuple<string, double>>();
            }

            public List<Tuple<string, double>> Items { get; set; }
        }

        /// <summary>
        /// Collects the formula text and its named input series while matching parameters.
        /// </summary>
        private class FormulaParameters
        {
            public string FormulaText = string.Empty;
            public Dictionary<string, TimeSeriesData> Parameters = new Dictionary<string, TimeSeriesData>();

            public FormulaParameters(string formulaText)
            {
                FormulaText = formulaText;
            }
        }

        /// <summary>
        /// Tells formula components from parameter components after they are collected.
        /// </summary>
        private enum ExpressionComponentType
        {
            Formula, Parameter
        }
    }
    
    
}
