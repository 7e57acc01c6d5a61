namespace dorlato.Controls
{
using System;
using System.Windows.Forms;
using System.Text;
using System.Globalization;

	// dorlatoCalcLine defines a logical line with value and operator etc.

	public class dorlatoCalcLine
	{
		// ----------------------------------------------------- VARIABLES ---------
		public const char	CHAR_NO_OP = ' ';               // character for no operator
		private const string PERCENT_PREFIX = @" |";        // prefix for a calculated % value

		public StringBuilder Text;						    // whole text line
		public string Comment = "";						    // comment part of line
		public string ValueString = "";						// line part to be parsed as number

		public char Operator = CHAR_NO_OP;					// the line's operator char, NO_OP = none or text
		public tLineType Type = tLineType.ltUnknown;		//	the line's type

		private dorlatoEdit gxEditRef = null;					// parent edit
		private int gnNumberPos = -1;                       // offset in this key string where the number starts
		private int gnCommentPos = -1;                      // offset in this key string where the comments start
		private bool gyModified = false;                    // line has been modified
		private bool gyIsPercent = false;					// percent float
		private double gfValue = 0;							// last parsed line value
		private double gfPercentValue = 0;					// last parsed (calculated) percent line value

		// ------------------------------------------------------- PUBLICS (Value, SelStart) ----
		public dorlatoCalcLine(dorlatoEdit xEditRef) // init empty
		{
			gxEditRef = xEditRef;
			Text = new StringBuilder(50);	// initial capacity of a text line
		}

		public dorlatoCalcLine(dorlatoEdit xEditRef, string sLine)
		{
			gxEditRef = xEditRef;
			Text = new StringBuilder(sLine);
			Parse();
		}

		public override string ToString()
		{
			return Text.ToString();
		}

		public int Length 
		{
			get {return Text.Length; }
		}

		public void Append(string sLine)
		{
			Text.Append(sLine);
			Modified = true;
			Parse();
		}

		public void Insert(int index, string sLine)
		{
			Text.Insert(index, sLine);
			Modified = true;
			Parse();
		}

		public void Remove(int startIndex, int length)
		{
			Text.Remove(startIndex, length);
			Modified = true;
			Parse();
		}

		public void Parse()
		{
			char chr;
			gyIsPercent = false;

			// Outside calc pad mode every line is plain text and no number parsing is done.
			if (gxEditRef != null && !gxEditRef.CalcPadMode)
			{
				ValueString = Text.ToString();
				Type = tLineType.ltText;
				Comment = "";
				return;
			}

			if (Length == 0)
			{
				Type = tLineType.ltEmpty;
				ValueString = ""; Comment = "";
				return;
			}

			Type = tLineType.ltUnknown;
			gnNumberPos = -1;

			// pass 1
			for (int n=0; n < Length; n++)
			{
				chr = Text[n];
				if ((chr >= '0' && chr <= '9') || chr == '.' || chr == ',')
				{
					// there's a number
					if (gnNumberPos < 0)
						gnNumberPos = n;

					// this line could well become an LT_NUMBER if valid
					if (Type != tLineType.ltText)
						Type = tLineType.ltNumber;
				}

				// add other chars that are used to compose a number line
				else if (
					chr != ' ' &&
					chr != '\t' &&
					chr != '=' &&
					chr != '+' &&
					chr != '-' &&
					chr != '*' &&
					chr != '/' &&
					Type != tLineType.ltNumber
					)
				{
					// text line
					Type = tLineType.ltText;
				}
			}

			// pass 2 - check for a divider (dashed line)
			if (Type == tLineType.ltUnknown && Length > 2)
			{
				// A divider needs at least three leading dashes after optional blanks, e.g. "
				// ---"; fewer resets the type to unknown.
				Type = tLineType.ltDivider;
				int n = 0;
				while (n < Length && Text[n] == ' ')
					n++;
				int d=0;
				while (n < Length && Text[n] == '-' && d < 3)
				{
					n++;
					d++;
				}
				if (d < 3)
					Type = tLineType.ltUnknown;
			}

			// pass 3 - further scrutinize assumed number lines
			if (Type == tLineType.ltNumber)
			{
				tNumPart NumPart = tNumPart.npNone;
				// Pass 3 walks a small state machine over the line; only a final state of a
				// number, a decimal number, a number with trailing text or a trailing operator
				// keeps it a number line.
				for (int n=0; n < Length; n++)
				{
					// try to find a valid number
					chr = Text[n];
					if ((chr == '.') || (chr == ','))
					{
						// decimal point
						if (NumPart == tNumPart.npNone || NumPart == tNumPart.npOpPrae)
							NumPart = tNumPart.npDec;
						else if (NumPart == tNumPart.npNum)
							NumPart = tNumPart.npDecNum;
						else if (NumPart == tNumPart.npDecNum)
							NumPart = tNumPart.npNumPlusChar;
						else
							NumPart = tNumPart.npErr;
					}
					else if (chr == ' ' || chr == '\t')
					{
						// blank
						if (NumPart != tNumPart.npNone && NumPart != tNumPart.npOpPrae && NumPart != tNumPart.npOpPost)
						{
							if (NumPart == tNumPart.npNum || NumPart == tNumPart.npDecNum || NumPart == tNumPart.npNumPlusChar)
								NumPart = tNumPart.npNumPlusChar;
							else
								NumPart = tNumPart.npErr;
						}
					}
					else if (chr == '+' || chr == '-')
					{
						// sign
						if (NumPart == tNumPart.npNone)
							NumPart = tNumPart.npOpPrae;
						else if (NumPart == tNumPart.npOpPrae)
							NumPart = tNumPart.npSign;
						else if (
							NumPart == tNumPart.npNum ||
							NumPart == tNumPart.npDecNum ||
							NumPart == tNumPart.npNumPlusChar ||
							NumPart == tNumPart.npOpPost)
							NumPart = tNumPart.npOpPost;
						else
							NumPart = tNumPart.npErr;
					}
					else if (chr == '*' || chr == '/')
					{
						// mul or div
						if (NumPart == tNumPart.npNone)
							NumPart = tNumPart.npOpPrae;
						else if (
							NumPart == tNumPart.npNum ||
							NumPart == tNumPart.npDecNum ||
							NumPart == tNumPart.npNumPlusChar ||
							NumPart == tNumPart.npOpPost)
							NumPart = tNumPart.npOpPost;
						else
							NumPart = tNumPart.npErr;
					}
					else if (chr >= '0' && chr <= '9')
					{
						// number
						if (NumPart == tNumPart.npNone || NumPart == tNumPart.npOpPrae || NumPart == tNumPart.npSign || NumPart == tNumPart.npNum)
							NumPart = tNumPart.npNum;
						else if (NumPart == tNumPart.npDec || NumPart == tNumPart.npDecNum)
							NumPart = tNumPart.npDecNum;
						else if (NumPart == tNumPart.npNumPlusChar || NumPart == tNumPart.npOpPost)
							NumPart = tNumPart.npNumPlusChar;
						else
							NumPart = tNumPart.npErr;
					}
					else if (chr == '%')
					{
						// percent sign
						if ((NumPart == tNumPart.npDec || NumPart == tNumPart.npDecNum || NumPart == tNumPart.npNum))
							break;
					}
					else
					{
						// other char = text
						if (NumPart == tNumPart.npNum || NumPart == tNumPart.npDecNum || NumPart == tNumPart.npNumPlusChar || NumPart == tNumPart.npOpPost)
							NumPart = tNumPart.npNumPlusChar;
						else
							NumPart = tNumPart.npErr;
					}
				}

				// turn line back into text line?
				if (NumPart != tNumPart.npNum && NumPart != tNumPart.npDecNum && NumPart != tNumPart.npNumPlusChar && NumPart != tNumPart.npOpPost)
					Type = tLineType.ltText;
			}

			// was not ltNumber and not text?
			if (Type == tLineType.ltUnknown && Length == 1)
				Type = tLineType.ltEmpty;

			// Only number lines get split into value and comment; every other type keeps the whole
			// line as ValueString and leaves Operator, Value and the comment offset from the last
			// number parse.
			if (Type == tLineType.ltNumber)
				ParseLineValue();
			else
				ValueString = Text.ToString();
		}

		public static bool KeyIsOperator(char key)
		{
			return (key == '+' || key == '-' || key == '/' || key == '*');
		}
	
		private void ParseLineValue()
		{
			// find number
			Operator = CHAR_NO_OP;
			string Number = "";
			int i = 0;

			for (i=0; i < Length; i++)
				if (KeyIsOperator(Text[i]))
				{
					Operator = Text[i];
					// After an operator, skips ahead to the first digit or decimal point.
					do
						i++;
						while (i < Length && (Text[i] < '0' || Text[i] > '9') && Text[i] != '.' && Text[i] != ',');
					break;
				}
				else if ((Text[i] >= '0' && Text[i] <= '9') || Text[i] == '.' || Text[i] == ',')
				break;
		
			// this is the number
			StringBuilder NumberString = new StringBuilder();
			char c;
			
			while (i < Length)
			{
				c = Text[i];
				if ((c < '0' || c > '9') && (c != '.' && c != ','))
					break;
				NumberString.Append(c);
				i++;
			}

			Number = NumberString.ToString();

			// this is the comment 
			if (i < Length && Text[i] == '%')
			{
				gyIsPercent = true;
				i++;
			}

			// The comment starts right after the number and an optional percent sign, e.g. "+
			// 12.5% tax" gives ValueString "+ 12.5%" and Comment " tax".
			gnCommentPos = i;
			string sFull = Text.ToString();
			ValueString = sFull.Substring(0, gnCommentPos);
			Comment = sFull.Substring(gnCommentPos, Length-gnCommentPos);

			// set the value property
			try
			{
				// Number holds only digits, '.' and ',', both read as the decimal mark whatever the
				// culture, so a bad mix such as "1.2.3" makes Parse throw and the value falls back
				// to 0; setting Value also marks the line as a number again.
				Value = double.Parse(Number.Replace(',', '.'), CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				Value = 0;
			}
		}

		public double PercentValue
		{
			get { return gfPercentValue; }
			set { gfPercentValue = value; }
		}

		public double Value
		{
			get {return gfValue; }
			set
			{
				gfValue = value;
				// A line without an explicit operator gets '+' or '-' from the sign of the value,
				// so FormatLine always has an operator to write.
				if (!KeyIsOperator(Operator))
				{
					if (gfValue >= 0)
						Operator = '+';
					else
						Operator = '-';
				}
				Type = tLineType.ltNumber;
			}
		}

		public bool Modified
		{
			get {return gyModified; }
			set 
			{
				gyModified = value;
				// Only a change to true is passed on to the parent edit, so clearing one line
				// never clears the edit's modified flag; this needs a parent edit.
				if (gyModified)
					gxEditRef.Modified = value;
			}
		}

		public bool IsPercent
		{
			get { return gyIsPercent; }
		}

		public int NumberPos
		{
			get { return gnNumberPos; }
		}

		public int CommentPos
		{
			get { return gnCommentPos; }
		}

		public void FormatLine()
		{
			// Format line text (result of a percent calc.)
			string sFigure = string.Format(gxEditRef.Format, Value);

			// The sign is dropped from the figure because the operator column in front of it
			// already carries it.
			if (sFigure.Length > 0 && sFigure[0] == '-')
				sFigure = sFigure.Substring(1, sFigure.Length-1);
				
			// Left-pads the unsigned figure with blanks to at least Feed + Decimals + 1
			// characters, e.g. Feed 8 and Decimals 2 give a width of 11, so figures line up in one
			// column.
			for (int nWidth=gxEditRef.Feed+gxEditRef.Decimals+1; sFigure.Length < nWidth; sFigure=" " + sFigure);

			// put it into the line
			Text.Remove(0, Text.Length);
			Text.Append(" ");
			Text.Append(Operator);
			Text.Append(" ");
			Text.Append(sFigure);
			if (gyIsPercent)
			{
				Text.Append('%');
				// Only an empty comment or one that begins with PERCENT_PREFIX is replaced, so a
				// user's own comment after a percent mark is kept; the length check guards the
				// Substring.
				if (Comment.Length == 0 || (Comment.Length > PERCENT_PREFIX.Length && Comment.Substring(0, PERCENT_PREFIX.Length) == PERCENT_PREFIX))
				{
					if (gxEditRef.ShowPercentValues)
						Comment = PERCENT_PREFIX + Operator + string.Format(gxEditRef.Format, PercentValue);
					else
						Comment = "";
				}
			}
			ValueString = Text.ToString();

			if (Comment.Length > 0)
			{
				gnCommentPos = Text.Length;
				// Only a comment on a non-percent line is spaced off from the figure when it does
				// not already start with a blank.
				if (Comment[0] != CHAR_NO_OP && !gyIsPercent) 
					Comment = " " + Comment;
				Text.Append(Comment);
			}
			else
			{
				gnCommentPos = -1;
			}
		}
	}
}
