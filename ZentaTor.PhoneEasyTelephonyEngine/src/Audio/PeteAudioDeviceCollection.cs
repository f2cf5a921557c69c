/*
 * Keeps a lock-guarded list of audio devices in step with the DirectShow devices that subclasses
 * enumerate, filter and mark as default. Each update adds newly seen good devices, refreshes the
 * default flag of known ones matched by case-insensitive name, and drops known ones no longer
 * enumerated. The constructor runs the first update. Callers read the list through GetCollection,
 * HasDevices or the count that UpdateDeviceList returns, never directly.
 */
using System;
using System.Collections.Generic;
using DirectShowLib;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
    abstract class PeteAudioDeviceCollection
    {
        #region FIELDS
        List<IPeteAudioDevice> _innerList;
        /// <summary>
        /// Lock object guarding _innerList in UpdateDeviceList, GetCollection and HasDevices.
        /// </summary>
        object _criticalSection;

        #endregion //FIELDS
        #region ABSTRACT AREAS

        #region GET DEVICES

        abstract protected bool GetIsDefault(DsDevice device);
        abstract protected bool IsGoodDevice(DsDevice device);
        abstract protected IEnumerable<DsDevice> GetDsDevices();

        #endregion //GET DEVICES
        #region GET INFO

        /// <summary>
        /// Binds the device moniker to storage with the given GUID as interface ID, then reads the
        /// named property. Any failure is swallowed, so the caller gets null. The finally block
        /// releases the COM object whether or not the read succeeded.
        /// </summary>
        static protected object GetPropertyFromPropertyBag(string property_name, DsDevice device)
        {
            IPropertyBag pbag = null;
            object pbag_obj = null;
            object property_value = null;
            try
            {
                Guid bag_id = new Guid("55272A00-42CB-11CE-8135-00AA004BB851");
                device.Mon.BindToStorage(null, null, ref bag_id, out pbag_obj);
                pbag = (IPropertyBag)pbag_obj;

                int hr = pbag.Read(property_name, out property_value, null);
                DsError.ThrowExceptionForHR(hr);
            }
            catch { }
            finally
            {
                pbag = null;              // remove reference
                if (pbag_obj != null && Marshal.IsComObject(pbag_obj))
                {
                    Marshal.ReleaseComObject(pbag_obj);
                    pbag_obj = null;
                }
            }
            return property_value;
        }

        #endregion //GET INFO
        #region LOOKUP (2)

        /// <summary>
        /// Linear search returning the first device whose name matches, ignoring case through
        /// ToLower on both sides, or null if none matches.
        /// </summary>
        static protected IPeteAudioDevice LookupByName(
            string name,
            IEnumerable<IPeteAudioDevice> sequence)
        {
            IPeteAudioDevice wb_device = null;
            foreach (IPeteAudioDevice dev in sequence)
            {
                // strings are case INSENSETIVE
                if (dev.DeviceName.ToLower() == name.ToLower())
                {
                    wb_device = dev;
                    break;
                }
            }
            return wb_device;
        }
        static protected DsDevice LookupByName(
            string name,
            IEnumerable<DsDevice> sequence)
        {
            DsDevice wb_device = null;
            foreach (DsDevice dev in sequence)
            {
                // strings are case INSENSETIVE
                if (dev.Name.ToLower() == name.ToLower())
                {
                    wb_device = dev;
                    break;
                }
            }
            return wb_device;
        }

        #endregion //LOOKUP (2)
        #region DEVICE LIST 

        /// <summary>
        /// Example: known {A, B}, enumeration returns good devices A (default flag flipped) and C.
        /// A is updated and counts as a change, C is added, B is removed, and true is returned. A
        /// known device whose default flag is unchanged is still passed to Update but does not
        /// count as a change.
        /// </summary>
        virtual protected bool OnUpdateInnerList()
        {
            bool is_changed = false;

            // Update the current connected audio devices
            IEnumerable<DsDevice> physical_devices = GetDsDevices();
            foreach (DsDevice dev in physical_devices)
            {
                if (IsGoodDevice(dev) == true)
                {
                    bool is_default = GetIsDefault(dev);
                    IPeteAudioDevice found_device = LookupByName(dev.Name, _innerList);
                    if (found_device != null)
                    {
                        is_changed |= (is_default != found_device.IsDefault);
                        ((PeteAudioDevice)found_device).Update(is_default);
                    }
                    else
                    {
                        IPeteAudioDevice dev_info = new PeteAudioDevice(dev.Name, 1.0f, is_default);
                        _innerList.Add(dev_info);
                        is_changed = true;
                    }
                }
            }

            // Deal with "disconnected" devices
            // Collect disconnected devices
            List<IPeteAudioDevice> disconnected_devices = new List<IPeteAudioDevice>();
            foreach (IPeteAudioDevice known_device in _innerList)
            {
                // Matched against every enumerated device, not only those passing IsGoodDevice, so
                // a known device stays while any device with its name is present.
                if (LookupByName(known_device.DeviceName, physical_devices) == null)
                {
                    disconnected_devices.Add(known_device);
                }
            }
            // Remove disconnected devices
            foreach (IPeteAudioDevice device in disconnected_devices)
            {
                is_changed = true;
                _innerList.Remove(device);
            }
            return is_changed;
        }

        /// <summary>
        /// The update and the count are both taken under the same lock, so the returned count
        /// matches the list the update left. Any exception from the update is rethrown as Bug.
        /// </summary>
        public int UpdateDeviceList(out bool is_changed)
        {
            int collection_count = 0;
            lock (_criticalSection)
            {
                try
                {
                    is_changed = OnUpdateInnerList();
                }
                catch (Exception ex)
                {
                    throw new Bug("Unhandled exceptions here are considered to be bugs! Exception: " + ex);
                }
                collection_count = _innerList.Count;
            }
            return collection_count;
        }

        /// <summary>
        /// Builds the returned collection from _innerList while holding the lock, so no update runs
        /// during its construction.
        /// </summary>
        public IPeteAudioDeviceCollection GetCollection()
        {
            IPeteAudioDeviceCollection copy_of_this;

            lock (_criticalSection)
            {
                copy_of_this = new PeteAudioDeviceCollectionCopy(_innerList);
            }
            return copy_of_this;
        }


        #endregion //DEVICE LIST
        #region PROPERTIES

        public bool HasDevices
        {
            get { bool result; lock (_criticalSection) { result = _innerList.Count > 0; } return result; }
        }        

        #endregion //PROPERTIES

        #endregion //ABSTRACT AREAS
        #region CONSTRUCTOR

        /// <summary>
        /// Both fields must exist before UpdateDeviceList runs. That call reaches the abstract
        /// members while the derived constructor body has not yet run, so overrides must not rely
        /// on state set there.
        /// </summary>
        public PeteAudioDeviceCollection()
        {
            _innerList = new List<IPeteAudioDevice>();
            _criticalSection = new object();

            bool dummy_b;
            UpdateDeviceList(out dummy_b);
        }
        
        #endregion //CONSTRUCTOR

    }
}
