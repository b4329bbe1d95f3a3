/*
 * Gives WinForms PropertyGrid controls two layout helpers and a set of string-based
 * TypeConverters. MoveSplitterToLongestDisplayName scans the selected object's DisplayName
 * attributes, measures the longest label in the grid's font and hands the width to MoveSplitter,
 * which reaches the grid's internal view through reflection. Each nested converter maps a small
 * byte (or bool) code to a fixed label and back through a pair of GetItem overloads. The grid then
 * offers those labels as a closed drop-down list.
 */
using System;
using System.ComponentModel;
using System.Drawing;
namespace SupportLibrary.PropertyGrid
{
  public static class cPropertyGrid
  {
    /// <summary>
    /// Sets the splitter to x pixels. It does nothing for a null grid, but otherwise relies on
    /// non-public PropertyGrid members found by name at run time.
    /// </summary>
    public static void MoveSplitter(System.Windows.Forms.PropertyGrid propertyGrid, int x)
    {
      if (propertyGrid == null)
        return;

      // Reads the grid's private "gridView" field; the field name must match the framework's
      // internal name exactly, or InvokeMember throws.
      object gridView = typeof(System.Windows.Forms.PropertyGrid).
                             InvokeMember("gridView",
                                          System.Reflection.BindingFlags.GetField |
                                          System.Reflection.BindingFlags.Instance |
                                          System.Reflection.BindingFlags.NonPublic,
                                          null, propertyGrid, null);

      // Calls the internal view's non-public MoveSplitterTo with x boxed in an object array, the
      // form InvokeMember expects for arguments.
      gridView.GetType().
      InvokeMember("MoveSplitterTo",
                   System.Reflection.BindingFlags.InvokeMethod |
                   System.Reflection.BindingFlags.Instance |
                   System.Reflection.BindingFlags.NonPublic,
                   null, gridView, new object[] { x });
      // Repaints so the new splitter position is shown at once.
      propertyGrid.Refresh();
    }

    /// <summary>
    /// Widens the name column to fit the longest DisplayName plus iPadding. Any failure inside the
    /// try leaves the splitter where it was.
    /// </summary>
    public static void MoveSplitterToLongestDisplayName(System.Windows.Forms.PropertyGrid propertyGrid, int iPadding)
    {
      try
      {
        // A null SelectedObject throws here; the catch below turns that into "no change".
        System.Type t = propertyGrid.SelectedObject.GetType();

        string sLongestString = "";

        foreach (System.Reflection.PropertyInfo pi in t.GetProperties())
        {
          foreach (System.Attribute att in pi.GetCustomAttributes(typeof(DisplayNameAttribute), false))
          {
            // The exact type comparison skips subclasses of DisplayNameAttribute, even though
            // GetCustomAttributes would return them.
            if (att.GetType() == typeof(DisplayNameAttribute))
            {
              var displayName = (DisplayNameAttribute)att;
              // Length is counted in characters, not pixels, and the strict ">" keeps the first of
              // equally long names. With no DisplayName at all, the empty string is measured.
              if (displayName.DisplayName.Length > sLongestString.Length)
              {
                sLongestString = displayName.DisplayName;
              }
            }
          }
        }

        SizeF textSize;
        // The Graphics object is created for the grid's own window, so MeasureString uses that
        // window's device.
        using (Graphics g = Graphics.FromHwnd(propertyGrid.Handle))
        {
          textSize = g.MeasureString(sLongestString, propertyGrid.Font);
        }

        // Adds 5 % to the measured width before rounding, then adds the padding. Example: a width
        // of 200.0 becomes 210, and with iPadding 10 the splitter goes to 220.
        MoveSplitter(propertyGrid, Convert.ToInt32(SupportLibrary.Numbers.cNumbers.Round(textSize.Width * 1.05)) + iPadding);
      }
      catch
      {
        // Error... just resort to making no modifications
      }

      // Runs whether or not the measurement succeeded.
      propertyGrid.Refresh();
    }

    #region Yes / No TypeConverter

    /// <summary>
    /// Shows a bool as "yes" or "no". GetItem(string) reverses the mapping and returns null for any
    /// other text.
    /// </summary>
    public class cYesNo : StringConverter
    {
      public static string GetItem(bool yes)
      {
        return (yes == true) ? "yes" : "no";
      }

      public static bool? GetItem(string value)
      {
        // The string comparison is case-sensitive, so "Yes" yields null.
        if (value == GetItem(true)) return true;
        if (value == GetItem(false)) return false;

        return null;
      }

      /// <summary>
      /// Returning true limits the grid to the listed values, so the user picks from a drop-down
      /// instead of typing.
      /// </summary>
      public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
      {
        return true;
      }

      public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
      {
        return new StandardValuesCollection(new[] { GetItem(true), GetItem(false) });
      }

      public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
      {
        return true;
      }
    }

    #endregion

    #region DimmingSpeed TypeConverter
    /// <summary>
    /// Maps codes 0–15 to labels that carry the number and a time in seconds. The string overload
    /// finds the code by comparing against each label.
    /// </summary>
    public class cDimmingSpeedConverter : StringConverter
    {
      public static string GetItem(byte ds)
      {
        switch (ds)
        {
          case 0: return "0 (No fade)";
          case 1: return "1 (0.7 s)";
          case 2: return "2 (1.0 s)";
          case 3: return "3 (1.4 s)";
          case 4: return "4 (2.0 s)";
          case 5: return "5 (2.8 s)";
          case 6: return "6 (4.0 s)";
          case 7: return "7 (5.7 s)";
          case 8: return "8 (8.0 s)";
          case 9: return "9 (11.3 s)";
          case 10: return "10 (16.0 s)";
          case 11: return "11 (22.6 s)";
          case 12: return "12 (32.0 s)";
          case 13: return "13 (45.3 s)";
          case 14: return "14 (64.0 s)";
          case 15: return "15 (90.5 s)";
        }

        // Codes above 15 fall through to "-". The reverse lookup never matches "-", so it returns
        // null for it.
        return "-";
      }

      public static byte? GetItem(string value)
      {
        // A byte counter is enough because the loop stops at 15. Each label is rebuilt on every
        // pass, so a lookup formats up to 16 strings.
        for (byte i = 0; i < 16; i++)
        {
          if (value == GetItem(i)) return i;
        }

        return null;
      }

      public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
      {
        return true;
      }

      public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
      {
        // Lists codes 0–15 in ascending order, which is the order the drop-down shows.
        return new StandardValuesCollection(new[] { GetItem(0), GetItem(1), GetItem(2), GetItem(3), GetItem(4), GetItem(5), GetItem(6), GetItem(7), GetItem(8), GetItem(9), GetItem(10), GetItem(11), GetItem(12), GetItem(13), GetItem(14), GetItem(15) });
      }

      public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
      {
        return true;
      }
    }
    #endregion

    #region DimmingRate TypeConverter
    /// <summary>
    /// Same scheme as the speed converter for codes 0–15, with labels that carry a rate in steps
    /// per second and "Not applicable" for 0.
    /// </summary>
    public class cDimmingRateConverter : StringConverter
    {
      public static string GetItem(byte ds)
      {
        switch (ds)
        {
          case 0: return "0 (Not applicable)";
          case 1: return "1 (358 steps/s)";
          case 2: return "2 (253 steps/s)";
          case 3: return "3 (179 steps/s)";
          case 4: return "4 (127 steps/s)";
          case 5: return "5 (89.4 steps/s)";
          case 6: return "6 (63.3 steps/s)";
          case 7: return "7 (44.7 steps/s)";
          case 8: return "8 (31.6 steps/s)";
          case 9: return "9 (22.4 steps/s)";
          case 10: return "10 (15.8 steps/s)";
          case 11: return "11 (11.2 steps/s)";
          case 12: return "12 (7.9 steps/s)";
          case 13: return "13 (5.6 steps/s)";
          case 14: return "14 (4.0 steps/s)";
          case 15: return "15 (2.8 steps/s)";
        }

        return "-";
      }

      public static byte? GetItem(string value)
      {
        for (byte i = 0; i < 16; i++)
        {
          if (value == GetItem(i)) return i;
        }

        return null;
      }

      public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
      {
        return true;
      }

      public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
      {
        return new StandardValuesCollection(new[] { GetItem(0), GetItem(1), GetItem(2), GetItem(3), GetItem(4), GetItem(5), GetItem(6), GetItem(7), GetItem(8), GetItem(9), GetItem(10), GetItem(11), GetItem(12), GetItem(13), GetItem(14), GetItem(15) });
      }

      public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
      {
        return true;
      }
    }
    #endregion

    #region GearModus TypeConverter
    /// <summary>
    /// Covers codes 0–3 only. The reverse lookup checks each of the four labels in turn and returns
    /// null when none matches.
    /// </summary>
    public class cGearModusConverter : StringConverter
    {
      public static string GetItem(byte modus)
      {
        switch (modus)
        {
          case 0: return "disabled";
          case 1: return "enabled";
          case 2: return "enabled (stack only)";
          case 3: return "enabled (app only)";
        }

        return "-";
      }

      public static byte? GetItem(string value)
      {
        if (value == GetItem(0)) return 0;
        if (value == GetItem(1)) return 1;
        if (value == GetItem(2)) return 2;
        if (value == GetItem(3)) return 3;

        return null;
      }

      public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
      {
        return true;
      }

      public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
      {
        return new StandardValuesCollection(new[] { GetItem(0), GetItem(1), GetItem(2), GetItem(3) });
      }

      public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
      {
        return true;
      }
    }
    #endregion

    #region GearDTModus TypeConverter
    /// <summary>
    /// Identical to the modus converter above, plus code 4 ("dummy response"). Changing a shared
    /// label here does not change the other converter.
    /// </summary>
    public class cGearDTModusConverter : StringConverter
    {
      public static string GetItem(byte modus)
      {
        switch (modus)
        {
          case 0: return "disabled";
          case 1: return "enabled";
          case 2: return "enabled (stack only)";
          case 3: return "enabled (app only)";
          case 4: return "dummy response";
        }

        return "-";
      }

      public static byte? GetItem(string value)
      {
        if (value == GetItem(0)) return 0;
        if (value == GetItem(1)) return 1;
        if (value == GetItem(2)) return 2;
        if (value == GetItem(3)) return 3;
        if (value == GetItem(4)) return 4;

        return null;
      }

      public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
      {
        return true;
      }

      public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
      {
        return new StandardValuesCollection(new[] { GetItem(0), GetItem(1), GetItem(2), GetItem(3), GetItem(4) });
      }

      public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
      {
        return true;
      }
    }
    #endregion

    #region ColourType TypeConverter
    /// <summary>
    /// Its codes are sparse: 16, 32, 64, 128 and 255. Any other byte gives "-", and "-" maps back
    /// to null.
    /// </summary>
    public class cColourTypeConverter : StringConverter
    {
      /// <summary>
      /// Returns the same five labels in the same order as GetStandardValues, for callers outside a
      /// PropertyGrid.
      /// </summary>
      public static string[] GetItems()
      {
        return new string[] { GetItem(16), GetItem(32), GetItem(64), GetItem(128), GetItem(255) };
      }

      public static string GetItem(byte modus)
      {
        switch (modus)
        {
          case 16: return "XY";
          case 32: return "Tc";
          case 64: return "Primary";
          case 128: return "RGBWAF";
          case 255: return "MASK";
        }

        return "-";
      }

      public static byte? GetItem(string value)
      {
        if (value == GetItem(16)) return 16;
        if (value == GetItem(32)) return 32;
        if (value == GetItem(64)) return 64;
        if (value == GetItem(128)) return 128;
        if (value == GetItem(255)) return 255;

        return null;
      }

      public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
      {
        return true;
      }

      public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
      {
        return new StandardValuesCollection(new[] { GetItem(16), GetItem(32), GetItem(64), GetItem(128), GetItem(255) });
      }

      public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
      {
        return true;
      }
    }
    #endregion

    #region AssignedColour TypeConverter
    /// <summary>
    /// Maps codes 0–6 to a colour name, with 0 meaning none is assigned. Codes 7 and above give
    /// "-".
    /// </summary>
    public class cAssignedColourConverter : StringConverter
    {
      public static string GetItem(byte modus)
      {
        switch (modus)
        {
          case 0: return "No colour assigned";
          case 1: return "Red";
          case 2: return "Green";
          case 3: return "Blue";
          case 4: return "White";
          case 5: return "Amber";
          case 6: return "Freecolour";
        }

        return "-";
      }

      public static byte? GetItem(string value)
      {
        if (value == GetItem(0)) return 0;
        if (value == GetItem(1)) return 1;
        if (value == GetItem(2)) return 2;
        if (value == GetItem(3)) return 3;
        if (value == GetItem(4)) return 4;
        if (value == GetItem(5)) return 5;
        if (value == GetItem(6)) return 6;

        return null;
      }

      public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
      {
        return true;
      }

      public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
      {
        return new StandardValuesCollection(new[] { GetItem(0), GetItem(1), GetItem(2), GetItem(3), GetItem(4), GetItem(5), GetItem(6) });
      }

      public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
      {
        return true;
      }
    }
    #endregion
  }
}
