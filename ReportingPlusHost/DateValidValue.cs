/*
 * Shows a parameter's caption with a date picker under it and writes the picked date back into the
 * parameter. The constructor seeds the picker from the parameter's value when that parses as a
 * date, and takes the display format from the parameter's date setting. ApplyParameter stores the
 * date as a short date string and returns the parameter's own check. Return moves focus to the
 * parent's next control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DomData.Controls;


namespace ReportingPlusHost
{
	/// <summary>
	/// Provides functionality to manage the Parameter value.
	/// </summary>

	class DateValidValue : Control, IParameterApply
	{
		internal DateValidValue (ParameterConfig param)
		{
			this.TabStop = false;

			parameter = param;
			datePicker = new DateTimePicker ();

			DateTime dt;

			if (!string.IsNullOrEmpty (param.Value)
			   && DateTime.TryParse (param.Value, out dt)) datePicker.Value = dt;

			string dateSetting = param.GetDateSetting;
			if (!string.IsNullOrEmpty (dateSetting)) {
				// "Short" and "Long" pick the built-in formats; any other non-empty setting is
				// used as a custom format pattern.
				datePicker.Format = dateSetting == "Short" ? DateTimePickerFormat.Short
							: dateSetting == "Long" ? DateTimePickerFormat.Long : DateTimePickerFormat.Custom;

				if (datePicker.Format == DateTimePickerFormat.Custom) datePicker.CustomFormat = dateSetting;

			}

			datePicker.Font = new Font ("Segoe UI Semibold", 13, FontStyle.Regular, GraphicsUnit.Pixel);
			// Only the location is set, so the picker's bottom edge sits at y = 39 under the
			// caption; a 23-pixel-high picker, for example, gets top 16.
			datePicker.SetBounds (0, 39 - datePicker.Height, Width, 0, BoundsSpecified.Location);
			Controls.Add (datePicker);
		}

		protected override void OnPaint (PaintEventArgs e)
		{
			Graphics canvas = e.Graphics;

			canvas.FillRectangle (Brushes.White, 0, 0, Width, Height);

			string caption = parameter.Description;
			
			if (!string.IsNullOrEmpty(caption) && (caption [caption.Length - 1] != ':')) caption += ":";

			// A new parameter has its caption in blue.
			canvas.DrawString (caption, Font, (parameter.IsChanged&ParameterFlag.NEW) == 0?Brushes.Black:Brushes.Blue, 0, 0);

		}

		protected override void OnLayout (LayoutEventArgs levent)
		{
			if (datePicker != null) datePicker.Width = Width;
		}

		protected override bool ProcessCmdKey (ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Return) {
				Parent.SelectNextControl (datePicker, true, true, true, true);
				return true;
			}

			return base.ProcessCmdKey (ref msg, keyData);
		}

		/// <summary>
		/// applies parameter over structure and then makes its verification.
		/// </summary>
		/// <returns>Parameter verification is OK</returns>
		public bool ApplyParameter ()
		{
			// ToShortDateString formats with the current culture.
			parameter.Value = datePicker.Value.ToShortDateString ();
			return parameter.AcceptValue ();
		}

		public ParameterConfig Parameter { get { return parameter; } }

		public bool IsActive { get; set;  }

		private ParameterConfig parameter;
		private DateTimePicker datePicker;
	}
}
