// Stand-in for Maps.Common.Utils.ImageUtilities: conversion between the WPF and the System.Drawing pixel formats.
using System;

namespace Maps.Common.Utils
{
    public static class ImageUtilities
    {
        public static System.Windows.Media.PixelFormat UndefinedPixelFormat => default(System.Windows.Media.PixelFormat);

        public static System.Drawing.Imaging.PixelFormat ConvertPixelFormat(System.Windows.Media.PixelFormat pixelFormat)
        {
            if (pixelFormat == System.Windows.Media.PixelFormats.Gray8)
                return System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
            if (pixelFormat == System.Windows.Media.PixelFormats.Gray16)
                return System.Drawing.Imaging.PixelFormat.Format16bppGrayScale;
            if (pixelFormat == UndefinedPixelFormat)
                return System.Drawing.Imaging.PixelFormat.Undefined;
            throw new NotSupportedException("Unknown pixel format: " + pixelFormat);
        }

        public static System.Windows.Media.PixelFormat ConvertPixelFormat(System.Drawing.Imaging.PixelFormat pixelFormat)
        {
            switch (pixelFormat)
            {
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed: return System.Windows.Media.PixelFormats.Gray8;
                case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale: return System.Windows.Media.PixelFormats.Gray16;
                case System.Drawing.Imaging.PixelFormat.Undefined: return UndefinedPixelFormat;
                default: throw new NotSupportedException("Unknown pixel format: " + pixelFormat);
            }
        }
    }
}
