/*
 * Entry point. It forces TLS 1.2 and enables visual styles. With "--render-preview <path>" it
 * shows the preview form off-screen and saves it as a PNG. Otherwise it runs the installer form,
 * in preview mode when "--preview" is given.
 */
using System;
using System.Linq;
using System.Net;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
namespace Solrovik
{
	internal static class InstallerProgram
	{
		[STAThread]static void Main(string[] args)
		{
			ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
			// Local-only visual check: never installs and writes a PNG for review.
			if(args.Length==2&&args[0]=="--render-preview")
			{
				using(var form=new InstallerForm(true))
				{
					form.ShowInTaskbar=false;form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-30000,-30000);form.Show();Application.DoEvents();
					using(var image=new Bitmap(form.Width,form.Height))
					{
						form.DrawToBitmap(image,new Rectangle(Point.Empty,form.Size));image.Save(args[1],ImageFormat.Png);
					}
					form.Close();
				}
				return;
			}
			Application.Run(new InstallerForm(args.Contains("--preview")));
		}
	}
}
