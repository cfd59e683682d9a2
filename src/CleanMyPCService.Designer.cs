namespace CleanMyPCService
{
    partial class CleanMyPCService
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.AutoLog = false;
            this.CanHandleSessionChangeEvent = true;
            this.ServiceName = "CleanMyPCService";
        }
    }
}
