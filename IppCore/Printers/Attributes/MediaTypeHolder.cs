/*
 * Mutable holder for one media entry, filled by a constructor that copies its nine arguments in
 * order. The four margins are all int and come in the order bottom, left, top, right, so swapped
 * arguments compile silently. MediaSupported caches what it builds from these values, so setting a
 * property later does not change lists already read.
 */
namespace IppCore.Printers.Attributes
{
    public class MediaTypeHolder
    {
        public string MediaName { get; set; }
        public int MediaSizeX { get; set; }
        public int MediaSizeY { get; set; }
        public int BotMargin { get; set; }
        public int LeftMargin { get; set; }
        public int TopMargin { get; set; }
        public int RightMargin { get; set; }
        public string MediaType { get; set; }
        public string MediaSource { get; set; }

        public MediaTypeHolder(string mediaName, int mediaSizeX, int mediaSizeY, int botMargin, int leftMargin, int topMargin, int rightMargin, string mediaType, string mediaSource)
        {
            MediaName = mediaName;
            MediaSizeX = mediaSizeX;
            MediaSizeY = mediaSizeY;
            BotMargin = botMargin;
            LeftMargin = leftMargin;
            TopMargin = topMargin;
            RightMargin = rightMargin;
            MediaType = mediaType;
            MediaSource = mediaSource;
        }
    }
}
