using System.Windows;
using System.Windows.Controls;

namespace Normevex.Core.Client.Controls
{
    /// <summary>
    /// Adds two properties to the text column: Path, which defaults to null, and EnablePaste, which
    /// defaults to true. This class only stores them and adds no behaviour of its own.
    /// </summary>
    public class PasteEnabledDataGridTextColumn : DataGridTextColumn
    {
        public static readonly DependencyProperty PathProperty =
                        DependencyProperty.Register("Path", typeof(string), typeof(PasteEnabledDataGridTextColumn),
                        new UIPropertyMetadata(null));

        public static readonly DependencyProperty EnablePasteProperty =
            DependencyProperty.Register("EnablePaste", typeof(bool), typeof(PasteEnabledDataGridTextColumn),
            new UIPropertyMetadata(true));

        /// <summary>
        ///     Gets or sets the Path property.  This dependency property 
        ///     indicates the Path that is binded to the Column
        /// </summary>
        public string Path
        {
            get { return (string)GetValue(PathProperty); }
            set { SetValue(PathProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the EnablePaste property.  This dependency property 
        ///     indicates whether the DataGridCell is edibled to accept pasted data.
        /// </summary>
        public bool EnablePaste
        {
            get { return (bool)GetValue(EnablePasteProperty); }
            set { SetValue(EnablePasteProperty, value); }
        }
    }
}
