namespace MTSP
{
    public partial class MainForm : System.Windows.Forms.Form
	{
		protected override void Dispose(System.Boolean disposing)
		{
			if (disposing)
			{
				if (this.components != null)
				{
					this.components.Dispose();
				}
				base.Dispose(disposing);
			}
			else
			{
				base.Dispose(disposing);
			}
		}
	}
}
