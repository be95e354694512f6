/*
 * Describes a kind of device by ID, name and version, with no validation. ToString returns Name,
 * so list controls display the name. Equals is not overridden, so two instances with the same
 * values are still different objects to an equality check.
 */
using System;
using System.IO.Ports;

namespace MeltaVio
{
    public class DeviceType
    {            
	    public DeviceType()
        {}	    

        public DeviceType(string id, string name, string version)
        {
            this.id = id;
            this.name = name;
            this.version = version;
        }

      	public override string ToString()
	    {
            return Name;
	    }

        public string ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string Version
        {
            get
            {
                return version;
            }
            set
            {
                version = value;
            }
        }

        string id;
        string name;
        string version;
    }
}
