/*
 * Implements a WPF text box for IPv4 addresses, kept as a fixed 15-character mask of four
 * right-aligned three-digit sections separated by dots, such as "192.168.  1. 10". Text input is
 * always marked handled, and so are Delete, Backspace, dot, space and the arrow keys. Instead of
 * letting the TextBox edit itself, helpers edit a working copy, innerText, section by section and
 * set replaceText; SetText then writes that copy back and restores the caret. Pasted text and
 * other changes are parsed as an address and spread over the four sections. A full section, or a
 * dot, moves the selection to the next section.
 */
namespace Normevex.Core.Client.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Normevex.Core.Extensions;

    /// <summary>
    /// SubClass of TextBox to help with IP Address TextBox control
    /// </summary>
    public class IPAddressTextBox : TextBox
    {
        /// <summary>
        /// The number of sections, and also the width of one section in the text (three digits plus
        /// a delimiter). Because of that, position / MaxSections gives the section and position %
        /// MaxSections gives the offset within it, where offset 3 is the delimiter.
        /// </summary>
        private const int MaxSections = 4;
        private const int MaxDigitsPerSection = 3;
        private List<InputMaskCharacter> maskChars;
        /// <summary>
        /// The caret position an edit computes. SetText applies it, and each key or text event
        /// reloads it from CaretIndex first.
        /// </summary>
        private int caretIndex;
        /// <summary>
        /// The working copy of Text that edits are made on; each key or text event reloads it from
        /// Text first.
        /// </summary>
        private string innerText;
        /// <summary>
        /// Set when a helper rebuilds innerText; SetText writes innerText to Text only while this
        /// is true.
        /// </summary>
        private bool replaceText;
        private char delimiter = '.';

        static IPAddressTextBox()
        {
            TextProperty.OverrideMetadata(
                typeof(IPAddressTextBox),
                new FrameworkPropertyMetadata(null, null));
        }

        /// <summary>
        /// Removing the context menu and routing paste through MaskedTextBox_Paste keep entry on
        /// the masked paths. Starting from the default text gives all fifteen mask positions from
        /// the outset.
        /// </summary>
        public IPAddressTextBox()
        {
            this.BorderBrush = new SolidColorBrush(Colors.White);
            maskChars = new List<InputMaskCharacter>();
            this.ContextMenu = null;

            DataObject.AddPastingHandler(this, MaskedTextBox_Paste);
            EnterDefaultMask();
            this.Text = GetDefaultText();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        /// <summary>
        /// Clicking on a padding space selects that whole section, so the next digit typed clears
        /// it and starts afresh.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            caretIndex = this.CaretIndex;

            // The bound check keeps Text[caretIndex] in range when the click lands after the last
            // character.
            if(caretIndex < (Text.Count()) && Text[caretIndex] == ' ')
            {
                int section = GetSection(caretIndex);

                if (Text[caretIndex] == ' ' || string.IsNullOrEmpty(GetSectionStringValue(section)))
                {
                    HighlightSection(section);
                }
            }
        }

        private void SetInnerText(string newText)
        {
            innerText = newText;
            replaceText = true;
        }

        /// <summary>
        /// Deletes the selection, or else one digit of the right-aligned section at pos. Because
        /// padding sits on the left, the digit index is the offset minus the number of missing
        /// digits, clamped at 0, so padding positions map to the first digit. For example, in
        /// section " 12" with the caret at offset 1, digitsMissing is 1 and the index is 0, so "1"
        /// is removed and the section becomes "  2". The caret then moves one right so it stays
        /// before the "2", which has shifted right. At offset 3, the delimiter, nothing is deleted.
        /// </summary>
        private void Delete(int pos, int selectionStart, int selectionLength)
        {
            if (0 < selectionLength)
            {
                this.DeleteSelectedText(selectionStart, selectionLength);
            }
            else if (pos < maskChars.Count)
            {
                int section = GetSection(pos);
                string sectionText = GetSectionStringValue(section);
                int charPos = pos % MaxSections;
                int digitsMissing = (MaxDigitsPerSection - sectionText.Length);
                int toBeDeletedPos = charPos - digitsMissing > 0 ? charPos - digitsMissing : 0;
                bool isDeleted = false;
                if (sectionText.Length > 0 && toBeDeletedPos < sectionText.Length && charPos < MaxDigitsPerSection)
                {
                    string newValue = sectionText.Remove(toBeDeletedPos, 1);
                    SetSectionValue(section, newValue);
                    isDeleted = true;
                }

                if (isDeleted)
                {
                    caretIndex = pos + 1;
                }
                else
                {
                    caretIndex = pos;
                }
            }
        }

        /// <summary>
        /// Evaluates to 15: four sections of three digits plus three delimiters, the length of the
        /// full masked text.
        /// </summary>
        private int GetMaxCharacters()
        {
           return MaxSections*MaxDigitsPerSection + MaxSections - 1; //Delimiter is taken into account here
        }
    
        /// <summary>
        /// Yields "{0,3}", which right-aligns a section value in three characters by padding it
        /// with leading spaces.
        /// </summary>
        private string GetSectionFormatString()
        {
            return string.Format("{{0,{0}}}", MaxDigitsPerSection);
        }

        private string GetSectionFormatNumber()
        {
            return string.Format("{{0:{0}}}", MaxDigitsPerSection);
        }

        private int GetSection(int position)
        {
            return position / MaxSections;
        }

        /// <summary>
        /// Selects the three digit positions of the section. Section 4, which is requested when
        /// moving on from the last section, is ignored.
        /// </summary>
        private void HighlightSection(int section)
        {
            if (section < MaxSections)
            {
                SelectionStart = section * MaxSections;
                SelectionLength = MaxDigitsPerSection;
                caretIndex = SelectionStart;
            }
        }

        /// <summary>
        /// Reads from innerText, not Text, and trims the padding, so an empty section gives "" and
        /// "  7" gives "7". For sections up to 3, innerText must be set and at least 15 characters
        /// long.
        /// </summary>
        private string GetSectionStringValue(int section)
        {
            string sectionValue = string.Empty;

            if (section < MaxSections)
            {
                sectionValue = innerText.Substring(section * MaxSections, MaxDigitsPerSection).Trim();
            }

            return sectionValue;
        }

        /// <summary>
        /// Rebuilds all four sections from innerText, putting sectionValue in the given one, and
        /// sets replaceText so that SetText will show the result. A value longer than three
        /// characters is ignored. If reading innerText throws, for example because it is shorter
        /// than the mask, the error is logged and the empty mask is used instead.
        /// </summary>
        private void SetSectionValue(int section, string sectionValue)
        {
            if (section < MaxSections && sectionValue.Length <= MaxDigitsPerSection)
            {
                string ipAdress = string.Empty;
                try
                {
                    for (int i = 0; i < MaxSections; i++)
                    {
                        if (section == i)
                        {
                            ipAdress += string.Format(this.GetSectionFormatString(), sectionValue);
                        }
                        else
                        {
                            ipAdress += string.Format(this.GetSectionFormatString(), this.GetSectionStringValue(i));
                        }

                        if (i < (MaxSections - 1))
                        {
                            ipAdress += ".";
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    ex.Log("Failed to set IP address");
                    ipAdress = this.GetDefaultText();
                }

                innerText = ipAdress;
                replaceText = true;
            }
        }

        /// <summary>
        /// Cancels any drag that starts from this box.
        /// </summary>
        protected override void OnPreviewQueryContinueDrag(QueryContinueDragEventArgs e)
        {
            e.Action = DragAction.Cancel;
            e.Handled = true;
        }

        /// <summary>
        /// A change that adds exactly 15 characters, the length of a full masked text, is left
        /// alone. Any other change sends the whole Text through SetIPAddress to be reparsed and
        /// laid out in sections; text that does not parse, such as the empty mask, is only logged.
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            foreach (var txtChange in e.Changes)
            {
                if (txtChange.AddedLength != GetMaxCharacters())
                {
                    this.SetIPAddress(this.Text);
                }
            }

            base.OnTextChanged(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            Log.AtDebug("OnPreviewKeyDown::" + "key: " + e.Key + " caret: " + caretIndex + " Caret: " + this.CaretIndex + " SelectionStart: " + this.SelectionStart + " SelectionLength: " + this.SelectionLength);
            
            base.OnKeyDown(e);

            // Resets the working state from the control, so that SetText at the end writes only
            // what a helper rebuilt during this key press.
            replaceText = false;
            innerText = this.Text;
            caretIndex = this.CaretIndex;
            if (maskChars.Count == 0)
                return;
            if (e.Key == Key.Delete)
            {
                Delete(CaretIndex, SelectionStart, SelectionLength);
                e.Handled = true;
            }
            else if (e.Key == Key.OemPeriod || e.Key == Key.Decimal || e.Key == Key.Space)
            {
                int section = GetSection(caretIndex);
                if (section < MaxSections)
                {
                    HighlightSection(section + 1);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Back)
            {
                if (SelectionLength > 0)
                {
                    Delete(CaretIndex, SelectionStart, SelectionLength);
                }
                else
                {
                    // Without a selection, Backspace first moves the caret left to the previous
                    // digit, skipping padding and delimiters, and then deletes that digit as the
                    // Delete key would.
                    MoveBack();
                    Delete(CaretIndex, SelectionStart, SelectionLength);
                }

                e.Handled = true;
            }
            else if(e.Key == Key.Left)
            {
                // The arrow keys skip padding: the caret lands on the next character that is not a
                // space, and delimiters count as stops.
                SpaceBack();
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                SpaceForward();
                e.Handled = true;
            }

            SetText();
        }

        /// <summary>
        /// Assigning Text resets the caret, so the computed caretIndex is put back afterwards.
        /// </summary>
        private void SetText()
        {
            if (replaceText && !string.IsNullOrEmpty(innerText))
            {
                this.Text = innerText;
                CaretIndex = caretIndex;
            }
        }

        /// <summary>
        /// Every text input is marked handled, so the TextBox never inserts characters itself; a
        /// digit goes into the caret's section through SetSectionValue.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);
            replaceText = false;
            innerText = this.Text;

            Log.AtDebug("OnPreviewTextInput::" + "key: " + e.Text + " caret: " + caretIndex + " Caret: " + this.CaretIndex + " SelectionStart: " + this.SelectionStart);

            if (this.maskChars.Count == 0)
                return;

            int selectionStart = this.SelectionStart;
            int selectionLength = this.SelectionLength;
            // The caret is moved to the selection start, so a typed digit replaces selected text
            // from its left edge.
            int oldPosition = caretIndex = this.CaretIndex = selectionStart;
            // Accepts a digit from 0 to 9 or the delimiter.
            bool isValidInput = !string.IsNullOrEmpty(e.Text) && IsValidInputCharacter(char.Parse(e.Text));
            bool isMoveForward = false;
            
            int section = GetSection(oldPosition);
            if (isValidInput)
            {
                if (selectionLength > 0)
                {
                    Delete(caretIndex, selectionStart, selectionLength);
                }
                
                String sectionText = GetSectionStringValue(section);

                // The digit is inserted at the same index Delete would compute, and the caret is
                // then placed after the new digit. For example, an empty section with the caret at
                // offset 0 becomes "  1" with the caret at offset 3. Section "  5" with the caret
                // at offset 3 becomes " 57", and the caret stays at offset 3.
                if (sectionText.Length < MaxDigitsPerSection) // Room for character
                {
                    int charPos = oldPosition % MaxSections;
                    int digitsMissing = (MaxDigitsPerSection - sectionText.Length);
                    int insertPos = charPos - digitsMissing > 0 ? charPos - digitsMissing : 0;
                    string newValue = sectionText.Insert(insertPos, e.Text);
                    SetSectionValue(section, newValue);
                    // A section that reaches three digits moves the selection on to the next
                    // section.
                    if (newValue.Length >= MaxDigitsPerSection)
                    {
                        isMoveForward = true;
                    }
                    else if(charPos > digitsMissing)
                    {
                        caretIndex = oldPosition;
                    }
                    else
                    {
                        caretIndex = oldPosition + (digitsMissing - charPos) + insertPos;
                    }
                }
                else
                {
                    // When the section is already full, typing at offset 3 (on the delimiter)
                    // jumps to the next section; anywhere else, the digit is dropped.
                    isMoveForward = (oldPosition % MaxSections) >= MaxDigitsPerSection;
                }

                SetText();
                
                if (isMoveForward)
                {
                    if (section < MaxSections)
                    {
                        HighlightSection(section + 1);
                    }
                }
            }

            e.Handled = true;
            Log.AtDebug("OnPreviewTextInput_END::" + "key: " + e.Text + " caret: " + caretIndex + " Caret: " + this.CaretIndex + " SelectionStart: " + this.SelectionStart);
        }

        protected virtual bool IsValidInputCharacter(char input)
        {
            bool validChar = false;
            if (this.IsValidMaskOrIntegerCharacter(input))
            {
                validChar = true;
            }

            return validChar;
        }

        private bool IsDelimiter(char input)
        {
            if (input.Equals(delimiter))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overwrites the selected range with the same range of the empty mask, so digits become
        /// spaces while dots stay. For example, selecting "168" in "192.168.  1. 10" leaves "192.
        /// .  1. 10". The range must lie within both innerText and the 15-character mask.
        /// </summary>
        protected virtual void DeleteSelectedText(int selectionStart, int selectionLength)
        {
            var tb = new System.Text.StringBuilder(innerText);
            string dfltStr = this.GetDefaultText();
            tb.Remove(selectionStart, selectionLength);
            tb.Insert(selectionStart, dfltStr.Substring(selectionStart, selectionLength));
            
            SetInnerText(tb.ToString());
            caretIndex = selectionStart;
        }

        private void SetIPAddress(string ipAddress)
        {
            try
            {
                string newValue = FormatIPAddress(ipAddress);
                IPAddress.Parse(newValue);
                // Starting from the empty mask means each SetSectionValue call reads a full-length
                // innerText.
                innerText = this.GetDefaultText();
                string[] ipAddressArray = newValue.Split(new char[] { '.' });
                if (ipAddressArray.Length == 4)
                {
                    for (int i = 0; i < ipAddressArray.Length; i++)
                    {
                        SetSectionValue(i, ipAddressArray[i]);
                    }
                }

                SetText();
            }
            catch (FormatException ex)
            {
                ex.Log("Cannot paste the value.  It is not a correctly formatted IP address.");
            }
            catch (OverflowException ex)
            {
                ex.Log("Cannot paste the value.  It is not a correctly formatted IP address.");
            }
        }

        /// <summary>
        /// The default paste is always cancelled. Text data is instead parsed as an address that
        /// replaces the whole contents, or is dropped if it is invalid.
        /// </summary>
        private void MaskedTextBox_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                string pasteText = e.DataObject.GetData(typeof(String)).ToString();
                this.SetIPAddress(pasteText);
            }

            e.CancelCommand();
        }

        /// <summary>
        /// Builds fifteen mask positions matching the text layout, with the delimiter at positions
        /// 3, 7 and 11 and char.MinValue at every digit position.
        /// </summary>
        private void EnterDefaultMask()
        {
            maskChars.Clear();
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter(delimiter));
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter(delimiter));
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter(delimiter));
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter());
            maskChars.Add(new InputMaskCharacter());
        }
    
        /// <summary>
        /// int.TryParse of a single character succeeds only for the digits 0 to 9.
        /// </summary>
        private bool IsValidMaskOrIntegerCharacter(char input)
        {
            bool validChar = false;
            int val;
            if (input.Equals(delimiter) || int.TryParse(input.ToString(), out val))
            {
                validChar = true;
            }

            return validChar;
        }

        private string GetDefaultText()
        {
            return "   .   .   .   ";
        }

        private void MoveForward()
        {
            int pos = caretIndex;

            while (pos < maskChars.Count && pos < Text.Count())
            {
                if (++pos == maskChars.Count || !IsDelimiter(maskChars[pos].MaskChar) && pos != Text.Count() && Text[pos] != ' ')
                {
                    caretIndex = CaretIndex = pos;
                    break;
                }
            }
        }

        /// <summary>
        /// Steps left from caretIndex to the nearest position holding a character that is neither a
        /// space nor a mask delimiter, and sets both caret fields. Position 0 is always a stop, and
        /// nothing moves when caretIndex is already 0.
        /// </summary>
        private void MoveBack()
        {
            int pos = caretIndex;

            while (pos > 0 && pos <= maskChars.Count && pos <= Text.Count())
            {
                if (--pos == 0 || !IsDelimiter(maskChars[pos].MaskChar) && Text[pos] != ' ')
                {
                    caretIndex = CaretIndex = pos;
                    break;
                }
            }
        }

        /// <summary>
        /// Space Back will check next space in the rear
        /// </summary>
        private void SpaceBack()
        {
            // Stops at the nearest non-space character to the left, delimiters included, or at
            // position 0.
            int pos = caretIndex;

            while (pos > 0 && pos <= Text.Count())
            {
                if (--pos == 0 || Text[pos] != ' ')
                {
                    caretIndex = CaretIndex = pos;
                    break;
                }
            }
        }

        /// <summary>
        /// Steps right to the nearest non-space character, delimiters included, or to the end of
        /// the text or mask.
        /// </summary>
        private void SpaceForward()
        {
            int pos = caretIndex;

            while (pos < maskChars.Count && pos < Text.Count())
            {
                if (++pos == maskChars.Count || pos == Text.Count() || Text[pos] != ' ')
                {
                    caretIndex = CaretIndex = pos;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns true when both FormatIPAddress and IPAddress.Parse accept the string. Any
        /// exception, including one from a null input, is logged and gives false.
        /// </summary>
        public static bool IsValidIPAddress(string ipAddress)
        {
            bool isValid = false;
            try
            {
                string cleanIpAddess = FormatIPAddress(ipAddress);
                IPAddress.Parse(cleanIpAddess);
                isValid = true;
            }
            catch (FormatException ex)
            {
                ex.Log("Invalid IP Address: " + ipAddress);
            }
            catch (Exception exception)
            {
                exception.Log("Invalid IP Address: " + ipAddress);
            }

            return isValid;
        }

        public static string FormatIPAddress(string ipAddress)
        {
            var cleanAddress = "0.0.0.0"; 
            bool first = true;
            string[] addresses = ipAddress.Split(new char[] { '.' }); 
            for(int i = 0; i < addresses.Count(); i++)
            {
                int number = Convert.ToInt32(addresses[i]);
                if(first)
                {
                    cleanAddress = number.ToString();
                    first = false;
                }
                else
                {
                    cleanAddress = cleanAddress + "." + number.ToString();
                }
            }
              
            return cleanAddress;
        }

        /// <summary>
        /// Holds one mask position: the delimiter, or char.MinValue for a digit slot.
        /// </summary>
        private class InputMaskCharacter
        {
            private char maskCharacter;
            public InputMaskCharacter(char maskCharacter)
            {
                this.maskCharacter = maskCharacter;
            }

            public InputMaskCharacter()
            {
                this.maskCharacter = char.MinValue;
            }

            public char MaskChar
            {
                get { return maskCharacter; }
            }
        }
    }
}
