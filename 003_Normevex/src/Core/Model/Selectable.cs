/*
 * Wraps a record with a selection flag; the wrapped record is fixed at construction, and
 * IsSelected writes through the base Set helper.
 */
namespace Normevex.Core.Model
{
    public class Selectable<T> : Record where T : Record
    {
        private bool isSelected;

        public Selectable(T selectableRecord)
        {
            Record = selectableRecord;
        }

        public T Record { get; private set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set { Set(ref isSelected, value); }
        }
    }
}
