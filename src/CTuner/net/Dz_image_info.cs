/*
 * Plain data holders with no behavior: one describes a tiled image's folder, size, tile size and
 * overlap, and lists separations that each pair a name with four CMYK values.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CTuner.net {
    public class Dz_image_info {
        public string               m_dz_image_folder;
        public int                  m_width;
        public int                  m_height;
        public int                  m_tile_size;
        public int                  m_overlap;
        /// <summary>
        /// Not initialized here, so it stays null until assigned.
        /// </summary>
        public List<Image_separation> m_separations;
    }

    public class Image_separation {
        public string               m_name;
        /// <summary>
        /// The four floats hold one CMYK color; no range is enforced.
        /// </summary>
        public float                m_cmyk_c;
        public float                m_cmyk_m;
        public float                m_cmyk_y;
        public float                m_cmyk_k;
    }
}
