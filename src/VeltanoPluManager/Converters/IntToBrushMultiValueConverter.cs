/*
 * Chooses among three brushes from a Brush[] parameter using two bool binding values, with the
 * first taking priority: true in values[0] gives brush 0, otherwise values[1] gives brush 1 when
 * true or brush 2 when false.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Veltano.PluManager.Converters
{
  internal class IntToBrushMultiValueConverter : IMultiValueConverter
  {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      var brushes = parameter as Brush[];
      // Both values must be exact bools and the parameter must hold at least three brushes; each
      // failed check throws ArgumentException instead of returning a fallback brush.
      if (values[0] != null && values[0].GetType() == typeof(bool))
      {
        if (brushes != null && brushes.Length > 2)
        {
          if (values[1] != null && values[1].GetType() == typeof(bool))
          {
            return (bool)values[0] ? brushes[0] : (bool)values[1] ? brushes[1] : brushes[2];
          }
          else
          {
            throw new ArgumentException("Invalid value or number of parameters for IntToBrushMultiValueConverter");
          }
        }
        throw new ArgumentException("Invalid number of parameters for IntToBrushMultiValueConverter");
      }
      throw new ArgumentException("Invalid value for IntToBrushMultiValueConverter");
    }
    public object[] ConvertBack(object? value, Type[]? targetTypes, object? parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
