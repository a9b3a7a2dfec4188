/*
 * Groups the device-level wrappers behind one object. The constructor gives the printer, camera,
 * card and Mifare card wrappers the same Communication instance and protocol flag, so all four
 * send over one connection. The read-only properties return those same instances on every access
 * rather than creating new ones.
 */
namespace POSLinkAdmin.Device
{
    using POSLinkCommon;
    using POSLinkCommon.Device;
    using System;
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    [Guid("0AE953CC-E6DA-4854-A68D-1F6F0F14F0A6")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Device
    {
        private Printer _printer = null;
        private Camera _camera = null;
        private Card _card = null;
        private MifareCard _mifareCard = null;
        private Communication _communication = null;

        /// <summary>
        /// The wrappers are built once here and each keeps its own copy of the Communication
        /// reference, so the connection they use is fixed when this constructor runs.
        /// </summary>
        internal Device(Communication communication, int protocalFlag = 0)
        {
            this._communication = communication;
            this._printer = new Printer(this._communication, protocalFlag);
            this._camera = new Camera(this._communication, protocalFlag);
            this._card = new Card(this._communication, protocalFlag);
            this._mifareCard = new MifareCard(this._communication, protocalFlag);
        }

        public Printer Printer
        {
            get { return this._printer; }
        }

        public Camera Camera
        {
            get { return this._camera; }
        }

        public Card Card
        {
            get { return this._card; }
        }

        public MifareCard MifareCard
        {
            get { return this._mifareCard; }
        }
    }
}
