/*
 * Holds one validation message tied to a property and a source type. Its severity picks the
 * display brush. The static Create overloads simply call the matching constructors.
 * RunConsolidatedValidations runs every consolidated validation of a record against a store and
 * joins their messages into one newline-separated text.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Drawing;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model
{
    public class Advisory
    {
        public Guid Id { get; set; }                            //message reference number
        public Type SourceType { get; set; }
        public string Property { get; set; }                    //property associated with the message
        public string Message { get; set; }                     //message text
        public string Validation { get; set; }
        public string Location { get; set; }
        public AdvisoryType AdvisoryType { get; set; }
        /// <summary>
        /// Only Error advisories draw red; every other severity draws black.
        /// </summary>
        public Brush Background => AdvisoryType == AdvisoryType.Error ? Brushes.Red : Brushes.Black;
        public string TooltipMessage { get; set; } = string.Empty;
        public string TooltipImageSource { get; set; } = string.Empty;


        /// <summary>
        /// Without an explicit severity the advisory is an Error.
        /// </summary>
        public Advisory(Guid id, string property, string error, string validation, Type sourceType)
        {
            Id = id;
            Property = property;
            Message = error;
            Validation = validation;
            SourceType = sourceType;
            Location = "...";
            AdvisoryType = AdvisoryType.Error;
        }

        public Advisory(Guid id, string property, string error, string validation, Type sourceType, AdvisoryType advisoryType)
        {
            Id = id;
            Property = property;
            Message = error;
            Validation = validation;
            SourceType = sourceType;
            Location = "...";
            AdvisoryType = advisoryType;
        }

        public static Advisory Create(Guid id, string property, string error, string validation, Type sourceType)
        {
            return new Advisory(id, property, error, validation, sourceType);
        }

        public static Advisory Create(Guid id, string property, string error, string validation, Type sourceType, AdvisoryType advisoryType)
        {
            return new Advisory(id, property, error, validation, sourceType, advisoryType);
        }

        /// <summary>
        /// Each validation is a function of the store whose result carries a Message; an empty
        /// validation list yields an empty string.
        /// </summary>
        public static string RunConsolidatedValidations(Record target, IStore store)
        {
            string consolidatedValidations = string.Empty;

            var validations = target.GetConsolidatedValidations();

            foreach (var validation in validations)
            {
                // The last message gets no separator, so the joined text does not end in a
                // newline.
                if (validation != validations.Last())
                {
                    consolidatedValidations += validation(store).Message + Environment.NewLine;
                }
                else
                {
                    consolidatedValidations += validation(store).Message;
                }
            }

            // Trim drops outer whitespace, and the multiline pattern then removes whitespace-only
            // lines. For example, with a "\r\n" newline, the messages "A", "" and "B" join to
            // "A\r\n\r\nB" and come out as "A\r\nB".
            return Regex.Replace(consolidatedValidations.Trim(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }
    }
}
