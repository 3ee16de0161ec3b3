/*
 * Sets a preview tile's height from three bound values: the maximum height, a landscape flag and
 * the image's aspect ratio.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelneTo.UI.Panels;

public sealed class PreviewTileHeightConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 3)
        {
            return 84d;
        }

        double maxTileHeight = values[0] is double height ? height : 84d;
        bool isLandscapePreview = values[1] is bool flag && flag;
        double aspectRatio = values[2] is double ratio ? ratio : 1d;

        if (maxTileHeight <= 0d)
        {
            return 84d;
        }

        if (isLandscapePreview || aspectRatio <= 0.01d)
        {
            return maxTileHeight;
        }

        // Example: a maximum of 84 with ratio 0.5 gives 168. Ratio 4 gives 21, which is raised to
        // the 40 floor.
        return Math.Max(40d, maxTileHeight / aspectRatio);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
