/*
 * Text box that edits an IPv4 address in a fixed 15-character layout of four right-aligned
 * three-character sections separated by dots. The key and text-input handlers never let the
 * TextBox edit itself. They copy Text into innerText and change it through the section helpers,
 * which set replaceText, and SetText then writes innerText back and restores the tracked
 * caretIndex. Pastes and outside text changes go through SetIpAddress, which accepts only strings
 * that parse as an IP address. Clicks, focus, Tab and the period keys select whole sections.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Controls
{
	public class IpAddressTextBox : TextBox
	{
		#region Fields

		private class InputMaskCharacter
		{
			public InputMaskCharacter(char maskCharacter)
			{
				MaskChar = maskCharacter;
			}

			public InputMaskCharacter()
			{
				MaskChar = '\0';
			}

			public char MaskChar { get; }
		}

		/// <summary>
		/// Fifteen entries matching the layout, with dots at 3, 7 and 11; MoveBack uses them to
		/// skip delimiters, and Count bounds caret moves and deletion.
		/// </summary>
		readonly List<InputMaskCharacter> maskChars = new List<InputMaskCharacter>
		{
			new InputMaskCharacter(),
			new InputMaskCharacter(),
			new InputMaskCharacter(),
			new InputMaskCharacter('.'),
			new InputMaskCharacter(),
			new InputMaskCharacter(),
			new InputMaskCharacter(),
			new InputMaskCharacter('.'),
			new InputMaskCharacter(),
			new InputMaskCharacter(),
			new InputMaskCharacter(),
			new InputMaskCharacter('.'),
			new InputMaskCharacter(),
			new InputMaskCharacter(),
			new InputMaskCharacter()
		};

		#endregion

		/// <summary>
		/// Tracked caret that SetText applies after Text is replaced.
		/// </summary>
		private int caretIndex;
		private string innerText;
		private const char Delimiter = '.';

		private const int MaxSections = 4;
		private const int MaxDigitsPerSection = 3;

		/// <summary>
		/// Set by SetInnerText and SetSectionValue so SetText knows innerText holds an edit.
		/// </summary>
		private bool replaceText;
		static IpAddressTextBox()
		{
			TextProperty.OverrideMetadata(typeof(IpAddressTextBox), new FrameworkPropertyMetadata(null, null));
		}

		public IpAddressTextBox()
		{
			BorderBrush = new SolidColorBrush(Colors.White);
			ContextMenu = null;
			DataObject.AddPastingHandler(this, MaskedTextBox_Paste);
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			caretIndex = CaretIndex;
			// A click at index 6, for example, selects indices 4–6.
			HighlightSection(GetSection(caretIndex));
		}

		#region Private Methods

		private void SetInnerText(string newText)
		{
			innerText = newText;
			replaceText = true;
		}

		/// <summary>
		/// Without a selection one digit leaves the trimmed section: " 12" with the caret at 1
		/// gives backIndex 0, so "1" goes, the section shows "  2" and caretIndex becomes 2.
		/// </summary>
		private void Delete(int pos, int selectionStart, int selectionLength)
		{
			if (0 < selectionLength)
			{
				DeleteSelectedText(selectionStart, selectionLength);
			}
			else if (pos < maskChars.Count)
			{
				int section = GetSection(pos);
				string sectionVal = GetSectionStringValue(section);
				// figure out how many usesable trailing positions the section contains
				int remainingPos = pos % 4;
				int trailingSpaces = 3 - (sectionVal.Length);
				int backIndex = remainingPos - trailingSpaces > 0 ? remainingPos - trailingSpaces : 0;
				bool deleteAndContinue = false;

				if (sectionVal.Length > 0 && backIndex < sectionVal.Length &&
				    remainingPos < MaxDigitsPerSection)
				{
					string temp = sectionVal.Remove(backIndex, 1);

					SetSectionValue(section, temp);
					deleteAndContinue = true;
				}

				if (deleteAndContinue)
				{
					caretIndex = pos + 1;
				}
				else
				{
					caretIndex = pos;
				}
			}
		}

		//Gets the max display for the control.
		private static int GetMaxCharacters()
		{
			// 3 * 4 + 4 - 1 = 15.
			const int maxLength = MaxDigitsPerSection * MaxSections + MaxSections - 1;
			return maxLength;
		}

		//Gets the format string for the masked TextBox
		private static string GetSectionFormatString()
		{
			// Yields "{0,3}", which right-aligns each value in three characters.
			string format = string.Format("{{0,{0}}}", MaxDigitsPerSection);
			return format;
		}

		//Gets the section of the text cursor.  If the text cursor resides on a delimiter, the next section is returned.
		private static int GetSection(int position)
		{
			// Positions 0–3 give 0, 4–7 give 1 and 12–15 give 3.
			int section = position / 4;
			return section;
		}

		/// <summary>
		/// Returns false for sections outside 0–3, which lets Tab and Shift+Tab leave the control
		/// at either end.
		/// </summary>
		private bool HighlightSection(int section)
		{
			bool result = false;
			if (section >= 0 && section < MaxSections)
			{
				//Calculate the section to select
				SelectionStart = section * 4;
				SelectionLength = MaxDigitsPerSection;
				//Save the current position
				caretIndex = SelectionStart;
				result = true;
			}

			return result;
		}

		private string GetSectionStringValue(int section)
		{
			string result = string.Empty;

			if (section < MaxSections)
			{
				// A missing or short innerText is replaced by the blank 15-character layout first.
				if (innerText == null || innerText.Length < GetMaxCharacters())
				{
					innerText = GetDefaultText();
				}
				result = innerText.Substring(section * 4, MaxDigitsPerSection).Trim();
			}

			return result;
		}

		public static string TrimPreceedingZeros(string text)
		{
			// "007" gives "7"; "000" and "" give "0".
			string result = text.TrimStart('0');

			if (result.Length <= 0)
			{
				return "0";
			}

			return result;
		}

		private void SetSectionValue(int section, string sectionValue)
		{
			// Redraws all four sections from innerText. Since TrimPreceedingZeros turns an empty
			// section into "0", setting section 0 to "5" on the blank layout gives "  5.  0.  0.
			// 0". A section above 3 or a value over three characters changes nothing.
			if (section < MaxSections && sectionValue.Length <= MaxDigitsPerSection)
			{
				string temp = string.Empty;

				try
				{
					for (int i = 0; i < MaxSections; i++)
					{
						if (section == i)
						{
							temp = temp + string.Format(GetSectionFormatString(), TrimPreceedingZeros(sectionValue));
						}
						else
						{
							temp = temp + string.Format(GetSectionFormatString(),
								       TrimPreceedingZeros(GetSectionStringValue(i)));
						}

						if (i < MaxSections - 1)
						{
							temp = temp + Delimiter;
						}
					}
				}
				catch (Exception ex)
				{
					// Any failure falls back to the blank layout.
					ex.Log("Failed to set IP address");
					temp = GetDefaultText();
				}

				innerText = temp;
				replaceText = true;
			}
		}

		#endregion

		#region Overrrided Methods
		protected override void OnPreviewQueryContinueDrag(QueryContinueDragEventArgs e)
		{
			e.Action = DragAction.Cancel;
			e.Handled = true;
		}
		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			foreach (var item in e.Changes)
			{
				//check to see whether a full address of 15 characters has been inputed.
				if (item.AddedLength != GetMaxCharacters())
				{
					SetIpAddress(this.Text);
				}
			}
			base.OnTextChanged(e);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			replaceText = false;
			// replaceText stays false unless a handler edits innerText, so other keys leave Text
			// alone.
			innerText = Text;
			switch (e.Key)
			{
				case Key.Delete:
					Delete(CaretIndex, SelectionStart, SelectionLength);
					e.Handled = true;
					break;

				case Key.Space:


					//Number Pad Decimal
				case Key.Decimal:

					//Period
				case Key.OemPeriod:
					//Move to next section.
					HighlightSection(GetSection(caretIndex) + 1);
					// At the last section nothing is selected, but the key is still consumed.
					e.Handled = true;
					break;

				case Key.Tab:
					{
						int shift = (Keyboard.Modifiers == ModifierKeys.Shift) ? -1 : 1;
						// Handled only when a neighbouring section exists, so focus moves on as
						// usual from either end.
						e.Handled = HighlightSection(GetSection(caretIndex) + shift);
					}
					break;

				case Key.Back:
					if (SelectionLength > 0)
					{
						Delete(CaretIndex, SelectionStart, SelectionLength);
					}
					else
					{
						// MoveBack steps to the previous digit, then Delete removes it.
						MoveBack();
						Delete(CaretIndex, SelectionStart, SelectionLength);
					}
					e.Handled = true;
					break;

				case Key.Left:
					CaretBack();
					e.Handled = true;
					break;

				case Key.Right:
					CaretForward();
					e.Handled = true;
					break;
				default:
					break;
			}
			SetText();
		}

		private void SetText()
		{
			if (replaceText && !string.IsNullOrEmpty(innerText))
			{
				Text = innerText;
				base.CaretIndex = caretIndex;
			}
		}

		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			base.OnPreviewTextInput(e);
			replaceText = false;
			innerText = Text;
			int selStart = SelectionStart;
			int selLen = SelectionLength;
			int streamCursor;
			caretIndex = streamCursor = CaretIndex = selStart;

			bool AddAndMoveToNextSection = false;
			int section = GetSection(streamCursor);
			//Only process if we have a valid input
			if (!string.IsNullOrEmpty(e.Text) && IsValidInputCharacter(char.Parse(e.Text)))
			{
				//if there is selected text, remove the text
				if (selLen > 0)
				{
					Delete(caretIndex, selStart, selLen);
				}

				//Insert the text into the appropriate position
				string sectionVal = GetSectionStringValue(section);
				if (sectionVal.Length < MaxDigitsPerSection)
				{
					// figure out how many usesable trailing positions the section contains
					int remainingPos = streamCursor % 4;
					int trailingSpaces = 3 - (sectionVal.Length);
					int backIndex = remainingPos - trailingSpaces > 0 ? remainingPos - trailingSpaces : 0;

					// For example, typing 5 at index 0 of the blank layout gives remainingPos 0,
					// trailingSpaces 3 and backIndex 0, so the section shows "  5" and the caret
					// goes to 0 + 3 + 0 = 3.
					string temp = sectionVal.Insert(backIndex, e.Text);
					SetSectionValue(section, temp);

					//if that input filled the section
					if (temp.Length >= MaxDigitsPerSection)
					{
						AddAndMoveToNextSection = true;
					}
					else
					{
						//Keep the text inserted ahead of the text characters...
						if (remainingPos > trailingSpaces)
						{
							// For example, with "  1", the caret at 3 and 2 typed, backIndex 1
							// gives " 12", and the caret stays at 3.
							caretIndex = streamCursor;
						}
						else
						{
							caretIndex = streamCursor + (trailingSpaces - remainingPos) + backIndex;
						}
					}
				}
				//if entering 012 pushing in 4 at front will not change length, not trigger move
				else if (streamCursor % 4 >= MaxDigitsPerSection)
				{
					AddAndMoveToNextSection = true;
				}

				SetText();

				//Move to next section
				if (AddAndMoveToNextSection && section < MaxSections)
				{
					// HighlightSection ignores section 4, so filling the last section selects
					// nothing.
					HighlightSection(section + 1);
				}
			}

			e.Handled = true; //stops autocomplete from screwing things up
		}

		private bool IsValidInputCharacter(char input)
		{
			bool result = IsValidMaskOrIntegerCharacter(input);
			return result;
		}

		private static bool IsDelimiter(char input)
		{
			bool result = input.Equals(Delimiter);
			return result;
		}

		private void DeleteSelectedText(int selectionStart, int selectionLength)
		{
			// Selected digits become spaces while dots stay: clearing 0–6 of "192.168.  0.  1"
			// leaves "   .   .  0.  1".
			var sb = new StringBuilder(innerText);
			string defaultValue = GetDefaultText();
			sb.Remove(selectionStart, selectionLength);
			sb.Insert(selectionStart, defaultValue.Substring(selectionStart, selectionLength));
			SetInnerText(sb.ToString());
			caretIndex = selectionStart;
		}

		private void SetIpAddress(string ipAddress)
		{
			try
			{
				// IPAddress.Parse throws FormatException on rejected input, which is caught and
				// logged with no change; sections are written only when the string splits into
				// exactly four parts.
				string addy = ipAddress.FormatIpAddress();
				IPAddress.Parse(addy);
				innerText = GetDefaultText();
				string[] dottedQuads = addy.Split(Delimiter);
				if (dottedQuads.Length == 4)
				{
					for (int i = 0; i < 4; i++)
					{
						SetSectionValue(i, dottedQuads[i]);
					}
				}
				SetText();
			}
			catch (FormatException ex)
			{
				ex.Log("Cannot paste the value.  It is not a correctly formatted IP address.");
			}
		}

		private void MaskedTextBox_Paste(Object sender, DataObjectPastingEventArgs e)
		{
			if (e.DataObject.GetDataPresent(typeof(string)))
			{
				SetIpAddress((e.DataObject.GetData(typeof(string)) ?? GetDefaultText()).ToString());
			}
			// Cancelled in every case, so clipboard text is never inserted raw.
			e.CancelCommand();
		}

		private bool IsValidMaskOrIntegerCharacter(char input)
		{
			// Accepts the dot or a single digit 0–9.
			bool result = input.Equals(Delimiter) || int.TryParse(input.ToString(), out int temp);
			return result;
		}

		private static string GetDefaultText()
		{
			const string defaultText = "   .   .   .   ";
			return defaultText;
		}

		private void MoveBack()
		{
			// Walks left from caretIndex to position 0 or to a digit, skipping spaces and mask
			// dots; " 12." from 4 stops at 2.
			int start = caretIndex;

			while (start > 0 && start <= maskChars.Count && start <= Text.Length)
			{
				if (--start == 0 || !IsDelimiter(maskChars[start].MaskChar) && Text[start] != ' ')
				{
					caretIndex = CaretIndex = start;
					break;
				}
			}
		}

		private void CaretBack()
		{
			// Moves left past spaces to the nearest digit or dot, or to 0.
			int newIndex = caretIndex;

			while (newIndex > 0 && newIndex <= Text.Length)
			{
				if (--newIndex == 0 || Text[newIndex] != ' ')
				{
					caretIndex = CaretIndex = newIndex;
					break;
				}
			}
		}

		private void CaretForward()
		{
			// Moves the same way to the right, stopping at index 15 or at the end of the text.
			int newIndex = caretIndex;

			while (newIndex < maskChars.Count && newIndex < Text.Length)
			{
				if (++newIndex == maskChars.Count || newIndex == Text.Length || Text[newIndex] != ' ')
				{
					caretIndex = CaretIndex = newIndex;
					break;
				}
			}
		}

		protected override void OnGotFocus(RoutedEventArgs e)
		{
			base.OnGotFocus(e);
			HighlightSection(0);
		}
		#endregion
	}
}
