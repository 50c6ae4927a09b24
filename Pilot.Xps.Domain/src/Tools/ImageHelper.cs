using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Xps.Packaging;
using Welletec.Pilot.Common;
using Encoder = System.Drawing.Imaging.Encoder;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Pilot.Xps.Domain.Render;

namespace Pilot.Xps.Domain.Tools
{
    static class ImageHelper
    {
        /// <summary>
        /// Конвертирует изображение в формат, который поддерживается xps
        /// </summary>
        /// <param name="imageFilename">Файл с изображением в формате из списка поддерживаемых xps</param>
        /// <param name="tempDirName">Путь к папке для временных файлов</param>
        /// <returns>Конвертированное изображение</returns>
        public static IEnumerable<string> ConvertImageToFormatGoodForXps(string imageFilename, string tempDirName)
        {
            if (!File.Exists(imageFilename))
                throw new FileNotFoundException(string.Format("Файл с именем {0} не найден. Проверьте правильность аргументов командной строки.", imageFilename));

            Image image;
            try
            {
                image = Image.FromFile(imageFilename);
            }
            catch (Exception e)
            {
                throw new FileLoadException(string.Format("Не удалось загрузить изображение из файла \"{0}\". Возможно, файл повреждён, либо не является изображением.", imageFilename), e);
            }
            using (image)
            {
                // Frame count is taken from the first dimension only and is reused for every
                // dimension in the loop below.
                var frameDimension = new FrameDimension(image.FrameDimensionsList[0]);

                int noOfFrames = image.GetFrameCount(frameDimension);

                var imageEncoder = GetImageCodecInfo(image);
                // Without an encoder for the source format neither the BMP conversion nor the
                // frame split can be saved.
                if (imageEncoder == null)
                    throw new FileFormatException(string.Format("Формат изображения не поддерживается. FormatId = {0}, файл \"{1}\"", image.RawFormat.Guid, imageFilename));

                if (ImageFormat.Bmp.Equals(image.RawFormat))
                {
                    // change image format from bmp to png (bmp is old and not very useful)
                    var pngCodec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(enc => enc.FormatID.Equals(ImageFormat.Png.Guid));
                    if (pngCodec == null)
                        throw new FileFormatException("В системе не найден кодек формата png");

                    // The PNG is written without an extension; callers identify the format from
                    // the content.
                    var newTempFile = GetTempFileName(tempDirName);
                    image.Save(newTempFile, pngCodec, null);
                    return new[] { newTempFile };
                }

                if (image.FrameDimensionsList.Length <= 1 && noOfFrames <= 1)
                {
                    // возвращаем тот же самый файл
                    return new[] { imageFilename };
                }

                var resultFiles = new List<string>();

                //параметры трансформации изображения в каждом из форматов
                EncoderParameters parameters = null;
                // 1bpp TIFF frames saved without CCITT4 could default to another compression, so
                // Group 4 is forced for bilevel images.
                if (imageEncoder.FormatID.Equals(ImageFormat.Tiff.Guid) && image.PixelFormat == PixelFormat.Format1bppIndexed)
                {
                    // By setting the sole parameter, you can change the image format of the new image 
                    // and the parameters of the image format.
                    // The Encoder.Compression parameter with a value of EncoderValue.CompressionCCITT4 specifies CCITT Group 4 fax compression
                    parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
                }

                //многостраничные изображения разбиваем на отдельные кадры и сохраняем отдельными файлами
                //для каждого FrameDimension выводим изображение
                foreach (Guid g in image.FrameDimensionsList)
                    // frames (pages) of the current time dimension 
                    for (int j = 0; j < noOfFrames; j++)
                    {
                        var tempFile = GetTempFileName(tempDirName);

                        var currentTimeDimension = new FrameDimension(g);
                        // select the active page for the current time dimension
                        image.SelectActiveFrame(currentTimeDimension, j);

                        // saving the frame in the source image format. 
                        // By passing the ImageCodecInfo and EncoderParameter objects to the Save method, 
                        // we can change the image format and parameters.
                        image.Save(tempFile, imageEncoder, parameters);

                        resultFiles.Add(tempFile);
                    }

                // The caller owns the temp files; they live in tempDirName and are not deleted
                // here.
                return resultFiles;
            }
        }

        /// <summary>
        /// Возвращает указанную информацию об изображении
        /// </summary>
        public static ImageInfo GetImageInfo(string imageFilename)
        {
            using (var image = Image.FromFile(imageFilename))
            {
                //информация о кодировании
                var imageEncoder = GetImageCodecInfo(image);
                if (imageEncoder == null)
                    throw new FileFormatException(string.Format("Формат изображения не поддерживается. FormatId = {0}, файл \"{1}\"", image.RawFormat.Guid, imageFilename));

                // формат изображения согласно самому xps 
                XpsImageType xpsImageType;
                if (ImageFormat.Jpeg.Equals(image.RawFormat))
                    xpsImageType = XpsImageType.JpegImageType;
                else if (ImageFormat.Png.Equals(image.RawFormat))
                    xpsImageType = XpsImageType.PngImageType;
                else if (ImageFormat.Tiff.Equals(image.RawFormat))
                    xpsImageType = XpsImageType.TiffImageType;
                else 
                    throw new FileFormatException(string.Format("Формат изображения не поддерживается в xps-документах. FormatId = {0}, файл \"{1}\"", image.RawFormat.Guid, imageFilename));

                return new ImageInfo
                {
                    XpsImageType = xpsImageType,
                    Width = image.Size.Width,
                    Height = image.Size.Height,
                    HorizontalResolution = image.HorizontalResolution,
                    VerticalResolution = image.VerticalResolution,
                    Uri = imageFilename
                };
            }
        }

        public static ImageCodecInfo GetImageCodecInfo(Image image)
        {
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(t => t.FormatID == image.RawFormat.Guid);
        }

        /// <summary>
        /// Возвращает путь к новому временному файлу со случайным именем
        /// </summary>
        private static string GetTempFileName(string tempDirName)
        {
            string filename;
            do
            {
                // Loops until the random name is unused; the file is not created, so a concurrent
                // writer could still claim it.
                filename = Path.Combine(tempDirName, Path.GetRandomFileName());
            } while (File.Exists(filename));

            return filename;
        }

        /// <summary>
        /// Создает папку для временных файлов
        /// </summary>
        public static string CreateTempDir(string prefix = "")
        {
            string dirName;
            string temp = GetTempPath("Pilot-XpsRender");

            do
            {
                dirName = Path.Combine(temp, prefix + Path.GetRandomFileName().Replace(".", string.Empty));
            }
            // проверяем, что папка с таким именем отсутствует
            while (Directory.Exists(dirName));

            Directory.CreateDirectory(dirName);
            return dirName;
        }

	    private static string GetTempPath(string productName)
	    {
            var dir = Path.Combine(SpecialDirectoryProvider.GetTempPath(), productName);

	        if (!Directory.Exists(dir))
	        {
	            Directory.CreateDirectory(dir);
	        }

	        return dir;
	    }
    }
}
