/*
 * Installer class marked RunInstaller(true) so installation tools pick it up; it adds no
 * installers of its own and owns only an empty component container.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace zalreTix
{
	[RunInstaller(true)]
	public class Installer : System.Configuration.Install.Installer
	{
		private IContainer components;

		public Installer()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
		}
	}
}
