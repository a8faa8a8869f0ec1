/*
 * Picks one of two brushes from a Brush[] converter parameter by a bool binding value: element 0
 * for true, element 1 for false.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Veltano.PluManager.Converters
{
  [ValueConversion(typeof(int), typeof(Brush))]
  public class BoolToBrushConverter : IValueConverter
  {
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
      var brushes = parameter as Brush[];
      // Only an exact bool passes; null or any other type, such as an int, throws instead of
      // yielding a default brush.
      if (value != null && value.GetType() == typeof(bool))
      {
        if (brushes != null && brushes.Length > 1)
        {
          return (bool)value ? brushes[0] : brushes[1];
        }
        throw new ArgumentException("Invalid number of parameters for BoolToBrushConverter");
      }
      throw new ArgumentException("Invalid value for BoolToBrushConverter");
    }

    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
      throw new NotImplementedException("BoolToBrushConverter is a OneWay converter.");
    }
  }
}
