/*
 * Tests settings.xml and upgrades.xml, both next to the executable. A missing settings file yields
 * defaults with upgrade checks on. A change made by one instance is read back by a fresh one, and
 * a file without the expected element makes reads throw. For upgrades, only the offer matching the
 * given edition is recorded, with its url, a 32-hex guid and a positive start date. Repeated
 * checks keep that single record and its guid.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using taskManDLL;
using Xunit;

namespace Tests
{
	public class SettingsTests
	{
		[Fact]
		public void SettingsStartWithUpgradeChecksOnAndKeepAChange()
		{
			string path = Application.StartupPath + "/settings.xml";
			// Deleting the file forces the settings class down its default-creating path.
			File.Delete(path);
			settings appSettings = new settings();
			Assert.Equal("1", appSettings.getElement(settings.SettingsSetElement.checkforupgrades));

			appSettings.setElement("0", settings.SettingsSetElement.checkforupgrades);
			// A new instance reads the file again, so this proves setElement writes through to
			// disk.
			Assert.Equal("0", new settings().getElement(settings.SettingsSetElement.checkforupgrades));

			File.WriteAllText(path, "<allsettings />");
			// The root has no checkforupgrades child; Assert.Throws demands exactly
			// System.Exception, not a subclass.
			Assert.Throws<Exception>(() => appSettings.getElement(settings.SettingsSetElement.checkforupgrades));
			// Removed so later runs start again from defaults.
			File.Delete(path);
		}

		[Fact]
		public void UpgradeOfferIsRecordedOnceForItsOwnEdition()
		{
			string recordPath = Application.StartupPath + "/upgrades.xml";
			string offerList = Application.StartupPath + "/offers.xml";
			// Starting without a record file makes the single-record count below depend only on
			// these calls.
			File.Delete(recordPath);
			File.WriteAllText(offerList, "<allupgrades>"
				+ "<upgrade><edition>1</edition><url>http://localhost/offer-one</url><offervalid>7</offervalid></upgrade>"
				+ "<upgrade><edition>2</edition><url>https://localhost/offer-two</url><offervalid>7</offervalid></upgrade>"
				+ "<upgrade><edition>3</edition><url>ftp://localhost/offer-three</url><offervalid>7</offervalid></upgrade>"
				+ "</allupgrades>");

			new upgrades(offerList, 1).checkUpgrades();
			XmlDocument record = new XmlDocument();
			record.Load(recordPath);
			XmlNodeList upgrade = record.SelectNodes("/allupgrades/upgrade");
			Assert.Equal(1, upgrade.Count);
			Assert.Equal("http://localhost/offer-one", upgrade[0]["url"].InnerText);
			string guid = upgrade[0]["guid"].InnerText;
			// Lowercase hex with no dashes, the same shape as Guid.ToString("N").
			Assert.Matches(new Regex("^[0-9a-f]{32}$"), guid);
			// The start date is stored as a number and is only checked to be positive.
			Assert.True(double.Parse(upgrade[0]["startdate"].InnerText) > 0);

			new upgrades(offerList, 1).checkUpgrades();
			// Neither a repeat for edition 1 nor a check for edition 3 adds a record or replaces
			// the stored guid.
			new upgrades(offerList, 3).checkUpgrades();
			record.Load(recordPath);
			upgrade = record.SelectNodes("/allupgrades/upgrade");
			Assert.Equal(1, upgrade.Count);
			Assert.Equal(guid, upgrade[0]["guid"].InnerText);
		}
	}
}
