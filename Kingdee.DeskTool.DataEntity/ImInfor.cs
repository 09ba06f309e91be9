namespace Kingdee.DeskTool.DataEntity
{
    /// <summary>
    /// Each property stores and returns its value unchanged, with no checks. Unset strings stay
    /// null and unset ints stay 0, so readers must handle both.
    /// </summary>
    public class ImInfor
    {
        /// <summary>
        /// Imid int
        /// </summary>
        private int imid;
		
        /// <summary>
        /// title nvarchar
        /// </summary>
        private string title;
		
        /// <summary>
        /// infodetail nvarchar
        /// </summary>
        private string infodetail;
		
        /// <summary>
        /// areaid int
        /// </summary>
        private int areaid;
		
        /// <summary>
        /// provinceid int
        /// </summary>
        private int provinceid;
		
        /// <summary>
        /// isinservice int
        /// </summary>
        private int isinservice;
		
        /// <summary>
        /// url nvarchar
        /// </summary>
        private string url;
		
        /// <summary>
        /// validity int
        /// </summary>
        private int validity;
		

		/// <summary>
		/// Imid int
		/// </summary>
		public int Imid
		{
			get{return imid;}
			set{imid=value;}
		}

		/// <summary>
		/// title nvarchar
		/// </summary>
		public string Title
		{
			get{return title;}
			set{title=value;}
		}

		/// <summary>
		/// infodetail nvarchar
		/// </summary>
		public string Infodetail
		{
			get{return infodetail;}
			set{infodetail=value;}
		}

		/// <summary>
		/// areaid int
		/// </summary>
		public int Areaid
		{
			get{return areaid;}
			set{areaid=value;}
		}

		/// <summary>
		/// provinceid int
		/// </summary>
		public int Provinceid
		{
			get{return provinceid;}
			set{provinceid=value;}
		}

		/// <summary>
		/// isinservice int
		/// </summary>
		public int Isinservice
		{
			// Held as an int rather than a bool, so any number is accepted. Nothing here limits it
			// to a two-state flag.
			get{return isinservice;}
			set{isinservice=value;}
		}

		/// <summary>
		/// url nvarchar
		/// </summary>
		public string Url
		{
			get{return url;}
			set{url=value;}
		}

		/// <summary>
		/// validity int
		/// </summary>
		public int Validity
		{
			// Validity is a plain int with no range check. Zero or negative values pass through as
			// given.
			get{return validity;}
			set{validity=value;}
		}

    }
}
