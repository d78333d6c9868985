/*
 * Pairs a record name with a selection flag; the shorter constructors chain to the two-argument
 * one, defaulting to an empty name and false.
 */
namespace Normevex.Client.ViewModels
{
    public class RecordQueryHelper
    {
        public string Name { get; set; }
        public bool RecordIsSelected { get; set; }

        public RecordQueryHelper() : this(string.Empty, false)
        {

        }

        public RecordQueryHelper(string record) : this(record, false)
        {

        }

        public RecordQueryHelper(string record, bool isSelected)
        {
            Name = record;
            RecordIsSelected = isSelected;
        }

        /// <summary>
        /// String conversion yields Name as stored, which can be null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
