/*
 * Holds the settings of one configured device as a plain data object: an identity and display
 * name, an EcrNumber, an EcrType, the serial-port parameters and an active flag. Every property
 * passes straight through to its backing field with no validation. Numeric settings such as baud
 * rate and data bits are therefore kept as whatever strings callers or bindings put in. The field
 * initializers give a freshly constructed instance defaults, so a new device can be shown and
 * edited before any value is assigned.
 */
using System.IO.Ports;
using MeltaVio;

namespace MeltaVio
{
    public class ConfigDevice
    {

        public ConfigDevice()
        {}
        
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

        public string EcrNumber
        {
            get
            {
                return ecrNumber;
            }
            set
            {
                ecrNumber = value;
            }
        }
        
        public DeviceType EcrType
        {
            get
            {
                return ecrType;
            }
            set
            {
                ecrType = value;
            }
        }
                
        public string SerialPort
        {
            get
            {
                return serialPort;
            }
            set
            {
                serialPort = value;
            }
        }

        public string BaudRate
        {
            get
            {
                return baudRate;
            }
            set
            {
                baudRate = value;
            }
        }

        public Parity PortParity
        {
            get
            {
                return portParity;
            }
            set
            {
                portParity = value;
            }
        }

        public string DataBits
        {
            get
            {
                return dataBits;
            }
            set
            {
                dataBits = value;
            }
        }

        public StopBits PortStopBits
        {
            get
            {
                return portStopBits;
            }
            set
            {
                portStopBits = value;
            }
        }

        
        public bool IsActive
        {
            get
            {
                return isActive;
            }
            set
            {
                isActive = value;
            }
        }

        /// <summary>
        /// Every new instance starts with this same ID, so instances created without assigning one
        /// share it.
        /// </summary>
        string id = "new";
        string name = "New device";
        string ecrNumber = "1";
        DeviceType ecrType = new DeviceType("0", "Sybedor DP50SK","");
        string serialPort = "COM3";
        string baudRate = "38400";
        /// <summary>
        /// Has no initializer, so it takes the enum's zero value, Parity.None.
        /// </summary>
        Parity portParity; 
        string dataBits = "8";
        StopBits portStopBits = StopBits.One;
        /// <summary>
        /// Starts false, so a new device is inactive until the flag is set.
        /// </summary>
        bool isActive;
    }
}
