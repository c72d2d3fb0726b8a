namespace Com.Ixrevio.Iluton
{
    partial class IlutonControllerService
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Iluton Controller Service";
        }
    }
}
