/*
 * Hides three waveform backends behind one interface. The constructor builds exactly one of them
 * from the flags, and every other method forwards its call to that backend and returns its result
 * unchanged. Unity takes precedence over PiicIX when both flags are set, and the Viridia backend
 * is used when neither is set.
 */
namespace StpToXml
{
    public class Waveform
    {
        /// <summary>
        /// Only the backend chosen by IsUnity and IsPiicIX at construction is created, so changing
        /// these public flags afterwards sends the forwarding methods to a null field.
        /// </summary>
        public bool IsUnity;
        public bool IsJSON;
        public bool IsSocket;
        public bool IsPiicIX;
        private UnityWaveform UW;
        private ViridiaWaveform UV;
        private PIICIXWaveform UP;


        /// <summary>
        /// The Unity backend receives isCarescape but not show32data, while the PiicIX and Viridia
        /// backends receive show32data but not isCarescape.
        /// </summary>
        public Waveform(bool isUnity, bool isPiicIX, bool xp, bool xw, bool scale,bool blnk, bool alrm, bool isCarescape, bool show32data, 
                        bool isjson, bool issocket, string filename, bool pollDB)
        {
            IsUnity = isUnity;
            IsJSON = isjson;
            IsSocket = issocket;
            IsPiicIX = isPiicIX;

            if (IsUnity)
                UW = new UnityWaveform(xp,xw,scale,blnk,alrm,isCarescape,IsJSON,IsSocket,filename,pollDB);
            else if (IsPiicIX)
                UP = new PIICIXWaveform(xp, xw, scale, blnk, alrm,show32data,IsJSON, IsSocket,filename,pollDB);
            else
                UV = new ViridiaWaveform(xp,xw,scale,blnk,alrm,show32data,IsJSON,IsSocket,filename,pollDB);

        }
        public string XmlHeader(string filename)
        {
            string s = string.Empty;
            if (IsUnity)
                s = UW.XmlHeader(filename);
            else if (IsPiicIX)
                s = UP.XmlHeader(filename);
            else
                s = UV.XmlHeader(filename);

            return s;
        }
        public void InitWaveChannels(long segment, long offset)
        {
            // The Unity backend is given only segment and never sees offset; the other two
            // backends take both values.
            if (IsUnity)
                UW.InitWaveChannels(segment);
            else if (IsPiicIX)
                UP.InitWaveChannels(segment,offset);
            else
                UV.InitWaveChannels(segment, offset);
        }
        public void Add(byte[] dbuf, int totalOut)
        {
            if (IsUnity)
                UW.Add(dbuf, totalOut);
            else if (IsPiicIX)
                UP.Add(dbuf, totalOut);
            else
                UV.Add(dbuf, totalOut);
        }
        public int TimeSearch(byte[] dbuf)
        {
            if (IsUnity)
            {
                return  UW.TimeSearch(dbuf);
            }
            else if (IsPiicIX)
            {
                return UP.TimeSearch(dbuf);
            }
            else
            {
                return UV.TimeSearch(dbuf);
            }
        }
        public string ToXml(long segmentcnt, long offset)
        {
            string sml = string.Empty;
            // Only the Unity backend uses segmentcnt and offset; the PiicIX and Viridia backends
            // build their XML without them.
            if (IsUnity)
            {

                sml = UW.ToXml(segmentcnt, offset);
             }
            else if (IsPiicIX)
                sml = UP.ToXml();
            
            else
            {

                sml = UV.ToXml();
            }

            return sml;
        }
        public string XmlFooter()
        {
            string sml = string.Empty;
            if (IsUnity)
                sml = UW.XmlFooter();
            else if (IsPiicIX)
                sml = UP.XmlFooter();
            else
                sml = UV.XmlFooter();

            return sml;
        }
    }

}
