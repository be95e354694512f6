using System;

namespace MeltaVio
{
	/// <summary>
	/// Value type: every copy carries its own Name and File.
	/// </summary>
	internal struct Language
	{
		private String name;
		private String file;

		public String Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		public String File
		{
			get
			{
				return this.file;
			}
			set
			{
				this.file = value;
			}
		}
	}
}
