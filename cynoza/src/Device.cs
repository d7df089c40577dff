/*
 * Wraps one FTDI device-information node from the FTD2XX_NET library and exposes its description,
 * location ID, serial number and chip type. Two equality paths exist: the == operator matches
 * devices by location ID and serial number, while Equals and GetHashCode defer to the wrapped
 * node.
 */
using FTD2XX_NET;
using System;

namespace _cynoza
{
	public class Device
	{
		private FTDI.FT_DEVICE_INFO_NODE mFTDIDevice;

		public string Description
		{
			get
			{
				return mFTDIDevice.Description;
			}
		}

		public int LocationID
		{
			get
			{
				return (int)mFTDIDevice.LocId;
			}
		}

		public string SerialNumber
		{
			get
			{
				return mFTDIDevice.SerialNumber;
			}
		}

		public FTD2XX_NET.FTDI.FT_DEVICE Type
		{
			get
			{
				return mFTDIDevice.Type;
			}
		}

		public FTDI.FT_DEVICE_INFO_NODE FTDIDevice
		{
			get
			{
				return mFTDIDevice;
			}
			set
			{
				mFTDIDevice = value;
			}
		}

		public Device(FTDI.FT_DEVICE_INFO_NODE pDevice)
		{
			mFTDIDevice = pDevice;
		}

		/// <summary>
		/// The reference check also covers both sides being null; after it, a null on one side
		/// gives false. Two wrappers around different node objects with the same LocId and serial
		/// number compare equal here.
		/// </summary>
		public static bool operator ==(Device a, Device b)
		{
			if (object.ReferenceEquals(a, b))
			{
				return true;
			}
			if ((object)a == null || (object)b == null)
			{
				return false;
			}
			return a.LocationID == b.LocationID && a.SerialNumber == b.SerialNumber;
		}

		public static bool operator !=(Device a, Device b)
		{
			return !(a == b);
		}

		public bool Equals(Device other)
		{
			if (object.ReferenceEquals(null, other))
			{
				return false;
			}
			if (object.ReferenceEquals(this, other))
			{
				return true;
			}
			return object.Equals(other.mFTDIDevice, mFTDIDevice);
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(null, obj))
			{
				return false;
			}
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			// An exact type check, so an instance of a subclass never equals a Device.
			if (obj.GetType() != typeof(Device))
			{
				return false;
			}
			return Equals((Device)obj);
		}

		public override int GetHashCode()
		{
			// A node set to null through the setter hashes to 0.
			if (mFTDIDevice == null)
			{
				return 0;
			}
			return mFTDIDevice.GetHashCode();
		}
	}
}
