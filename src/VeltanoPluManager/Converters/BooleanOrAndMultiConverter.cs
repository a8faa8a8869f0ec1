using System;
using System.Globalization;
using System.Windows.Data;

namespace Veltano.PluManager.Converters
{
	public class BooleanOrAndMultiConverter : IMultiValueConverter
	{
		/// <summary>
		/// convert an array of values to a single value
		/// </summary>
		/// <param name="values">
		/// one or more bool values; the leading groupOr values are combined by OR, the rest by AND
		/// </param>
		/// <param name="parameter">
		/// an int array: the first element is the number of groupOr values, the second the number of groupAnd values
		/// </param>
		/// <returns>
		/// the OR result combined with the AND result, by OR if the number of groupAnd values is 0, else by AND
		/// </returns>
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      // Parameter must be an int[]; any other type makes parameterArray null and Length throws.
      var parameterArray = parameter as int[];
      if (parameterArray.Length < 2)
      {
        throw new ArgumentException("At least two parameters required.");
      }
      int groupOrCount = parameterArray[0];
      int groupAndCount = parameterArray[1];

      // Only the OR count is checked against values; every value after the OR group is ANDed,
      // whatever groupAndCount says.
      if (values.Length < groupOrCount)
      {
        throw new ArgumentException($"At least {groupOrCount} values required.");
      }
      bool orResult = false;
      bool andResult = true;

      for (int i = 0; i < groupOrCount; i++)
      {
        // Non-bool values, such as unset bindings, are skipped rather than treated as false.
        if (values[i] is bool value)
        {
          orResult |= value;
        }
      }

      for (int i = groupOrCount; i < values.Length; i++)
      {
        if (values[i] is bool value)
        {
          andResult &= value;
        }
      }
      // An empty AND group adds nothing to the OR: with counts {1,0} and values {false}, result
      // false; with {1,1} and {false,true}, result false.
      return groupAndCount == 0 ? orResult || (values.Length > groupOrCount && andResult) : orResult && andResult;
    }

		/// <summary>
		/// not supported in one-way converters
		/// </summary>
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException("BooleanOrAndMultiConverter is a OneWay converter.");
		}

	}
}
