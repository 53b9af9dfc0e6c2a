/*
 * Builds the printer's media attributes from mediaTypeList, which holds one entry,
 * iso_a4_210x297mm, with 400 on every margin. Its sizes are in hundredths of a millimetre, which
 * divided by 100 give the mm in the custom names. Each public list property builds its result on
 * first get and stores it in a static field. It then returns that same mutable instance on every
 * later get, so one caller's edits are seen by all. SelectMinMaxMediaValues supplies the size
 * bounds for the custom entries, and CreateIPPCollection wraps the media-size collection made by
 * CreateMediaSizeIPPCollection.
 */
using System;
using System.Collections.Generic;
using IppCore.Core;
using IppCore.Helpers;

namespace IppCore.Printers.Attributes
{
    public static class MediaSupported
    {
        public static IList<string> SupportedMediaTypes
        {
            get
            {
                if (_supportedMediaTypes != null)
                {
                    return _supportedMediaTypes;
                }

                _supportedMediaTypes = new List<string>();

                foreach (var mediaType in mediaTypeList)
                {
                    _supportedMediaTypes.Add(mediaType.MediaName);
                }

                int mediaSizeXMin;
                int mediaSizeXMax;
                int mediaSizeYMin;
                int mediaSizeYMax;

                SelectMinMaxMediaValues(out mediaSizeXMin, out mediaSizeXMax, out mediaSizeYMin, out mediaSizeYMax);

                // Integer division turns hundredths into whole millimetres. With the single entry,
                // the names become custom_min_210x297mm and custom_max_210x297mm, giving three
                // entries in all.
                _supportedMediaTypes.Add(string.Format("custom_min_{0}x{1}mm", mediaSizeXMin / 100, mediaSizeYMin / 100));
                _supportedMediaTypes.Add(string.Format("custom_max_{0}x{1}mm", mediaSizeXMax / 100, mediaSizeYMax / 100));

                return _supportedMediaTypes;
            }
        }

        public static IList<string> SupportedMediaReady
        {
            get
            {
                if (_supportedMediaReady != null)
                {
                    return _supportedMediaReady;
                }

                // Holds only the media names, without the custom range entries that
                // SupportedMediaTypes appends.
                _supportedMediaReady = new List<string>();

                foreach (var mediaType in mediaTypeList)
                {
                    _supportedMediaReady.Add(mediaType.MediaName);
                }

                return _supportedMediaReady;
            }
        }

        public static IList<IppCollection> MediaColDatabase
        {
            get
            {
                if (_mediaColDatabase != null)
                {
                    return _mediaColDatabase;
                }

                _mediaColDatabase = new List<IppCollection>();

                foreach (var mediaType in mediaTypeList)
                {
                    // Database and ready collections differ only in the outer collection name
                    // passed here.
                    _mediaColDatabase.Add(CreateIPPCollection(mediaType, "media-col-database"));
                }

                return _mediaColDatabase;
            }
        }

        public static IList<IppCollection> MediaColReady
        {
            get
            {
                if (_mediaColReady != null)
                {
                    return _mediaColReady;
                }

                _mediaColReady = new List<IppCollection>();

                foreach (var mediaType in mediaTypeList)
                {
                    _mediaColReady.Add(CreateIPPCollection(mediaType, "media-col-ready"));
                }

                return _mediaColReady;
            }
        }

        /// <summary>
        /// Static field initializers run before any static member is used, so this list is ready
        /// even though the properties above refer to it earlier in the file. Arguments follow the
        /// constructor order: name, x size 21000, y size 29700, then bottom, left, top and right
        /// margins, then type and source.
        /// </summary>
        private static readonly List<MediaTypeHolder> mediaTypeList = new List<MediaTypeHolder>()
        {
            new MediaTypeHolder("iso_a4_210x297mm", 21000, 29700, 400, 400, 400, 400, "stationery", "auto")
        };

        /// <summary>
        /// Null until the matching property is first read, and never reset afterwards.
        /// </summary>
        private static IList<string> _supportedMediaTypes;
        private static IList<string> _supportedMediaReady;

        private static IList<IppCollection> _mediaColDatabase;
        private static IList<IppCollection> _mediaColReady;
        private static IList<IppCollection> _mediaSizeSupported;


        public static IList<IppCollection> MediaSizeSupported
        {
            get
            {
                if (_mediaSizeSupported != null)
                {
                    return _mediaSizeSupported;
                }

                _mediaSizeSupported = new List<IppCollection>();

                foreach (var mediaType in mediaTypeList)
                {
                    _mediaSizeSupported.Add(CreateMediaSizeIPPCollection(mediaType, "media-size-supported"));
                }

                int mediaSizeXMin;
                int mediaSizeXMax;
                int mediaSizeYMin;
                int mediaSizeYMax;

                SelectMinMaxMediaValues(out mediaSizeXMin, out mediaSizeXMax, out mediaSizeYMin, out mediaSizeYMax);

                // After one fixed-size collection per media, a final collection gives the whole
                // span as ranges. With the single entry these are 21000-21000 and 29700-29700.
                var customSupportedMediaCollection = new IppCollection() { Name = "media-size-supported" };

                customSupportedMediaCollection.Attributes.Add(new IppAttribute(IppTag.RangeOfInteger, "x-dimension", Utility.ConvertRangeToByte(mediaSizeXMin, mediaSizeXMax)));
                customSupportedMediaCollection.Attributes.Add(new IppAttribute(IppTag.RangeOfInteger, "y-dimension", Utility.ConvertRangeToByte(mediaSizeYMin, mediaSizeYMax)));

                _mediaSizeSupported.Add(customSupportedMediaCollection);

                return _mediaSizeSupported;
            }
        }
        /// <summary>
        /// Names each member that CreateIPPCollection writes: the four margins, media-source,
        /// media-type and the nested media-size collection.
        /// </summary>
        public static readonly IEnumerable<string> MediaColSupported = new List<string>
        {
            "media-bottom-margin",
            "media-left-margin",
            "media-top-margin",
            "media-right-margin",
            "media-source",
            "media-size",
            "media-type"
        };

        /// <summary>
        /// Starts the minimums at int.MaxValue and the maximums at 0, then widens them per entry.
        /// On an empty list they stay there, so the custom names would read
        /// custom_min_21474836x21474836mm and custom_max_0x0mm. A maximum never drops below 0.
        /// </summary>
        private static void SelectMinMaxMediaValues(out int mediaSizeXMin, out int mediaSizeXMax, out int mediaSizeYMin, out int mediaSizeYMax)
        {
            mediaSizeXMin = mediaSizeYMin = int.MaxValue;
            mediaSizeXMax = mediaSizeYMax = 0;

            foreach (var mediaType in mediaTypeList)
            {
                mediaSizeXMin = Math.Min(mediaSizeXMin, mediaType.MediaSizeX);
                mediaSizeXMax = Math.Max(mediaSizeXMax, mediaType.MediaSizeX);

                mediaSizeYMin = Math.Min(mediaSizeYMin, mediaType.MediaSizeY);
                mediaSizeYMax = Math.Max(mediaSizeYMax, mediaType.MediaSizeY);
            }
        }
        /// <summary>
        /// Builds one media-col entry: the nested media-size collection first, then the four
        /// margins as 4-byte big-endian integers, then the type and source as keywords. With the A4
        /// entry each margin is 400, encoded as 00 00 01 90.
        /// </summary>
        private static IppCollection CreateIPPCollection(MediaTypeHolder mediaType, string collName)
        {
            var mediaSizeCollection = CreateMediaSizeIPPCollection(mediaType, "media-size");

            var customSupportedMediaCollection = new IppCollection() { Name = collName };
            customSupportedMediaCollection.IppCollections.Add(mediaSizeCollection);

            customSupportedMediaCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "media-bottom-margin", EndianParser.ConvertInt32ToBigEndian(mediaType.BotMargin)));
            customSupportedMediaCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "media-left-margin", EndianParser.ConvertInt32ToBigEndian(mediaType.LeftMargin)));
            customSupportedMediaCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "media-top-margin", EndianParser.ConvertInt32ToBigEndian(mediaType.TopMargin)));
            customSupportedMediaCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "media-right-margin", EndianParser.ConvertInt32ToBigEndian(mediaType.RightMargin)));
            customSupportedMediaCollection.Attributes.Add(new IppAttribute(IppTag.Keyword, "media-type", Utility.ConvertToByte(mediaType.MediaType)));
            customSupportedMediaCollection.Attributes.Add(new IppAttribute(IppTag.Keyword, "media-source", Utility.ConvertToByte(mediaType.MediaSource)));

            return customSupportedMediaCollection;
        }

        /// <summary>
        /// Writes the x and y sizes as big-endian Int32 values under the given name. The name is
        /// media-size when nested and media-size-supported when listed alone. For example, 21000
        /// becomes 00 00 52 08.
        /// </summary>
        private static IppCollection CreateMediaSizeIPPCollection(MediaTypeHolder mediaType, string collectionName)
        {
            //media-size
            var mediaSizeCollection = new IppCollection() { Name = collectionName };

            mediaSizeCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "x-dimension", EndianParser.ConvertInt32ToBigEndian(mediaType.MediaSizeX)));
            mediaSizeCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "y-dimension", EndianParser.ConvertInt32ToBigEndian(mediaType.MediaSizeY)));

            return mediaSizeCollection;
        }
    }
}
