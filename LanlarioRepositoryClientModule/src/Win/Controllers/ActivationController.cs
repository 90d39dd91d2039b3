/*
 * Adds an Activate popup to windows that checks an emailed activation key and, when it matches,
 * marks the product as activated. Opening the popup creates a fresh ActivationParametersLocal in
 * its own object space. Executing it rebuilds the email, full name and country text hashed at
 * sign-up and compares its salted SHA-256 with the decoded key. On a match it records the user
 * once per email and writes the activated hash into the SystemData record with Key 1.
 * GenerateSaltedHash and CompareByteArrays are static and are also used by ReleaseViewController,
 * which reads that record to choose between sign-up and installation.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.Xpo;
using Lanlario.Repository.Client.Module.BusinessObjects;
using DevExpress.Persistent.Validation;
using DevExpress.Persistent.Base.Tracing;
using System.Security.Cryptography;
using RestSharp;
namespace Lanlario.Repository.Client.Module.Win.Controllers {
	public class ActivationController : WindowController
	{
		public ActivationController() {
			InitializeComponent();
		}

		/// <summary>
		/// Set when the popup opens and read when it is executed, so Activated_Execute relies on
		/// Activated_CustomizePopupWindowParams having run first.
		/// </summary>
		ActivationParametersLocal Parameters;
		private System.ComponentModel.IContainer components;
		private PopupWindowShowAction Activated;
		/// <summary>
		/// Joins plainText and then salt into one buffer and returns its SHA-256, which is always
		/// 32 bytes; for example, "true" (4 bytes) and "Lanlario" (8 bytes) are hashed as a single
		/// 12-byte buffer.
		/// </summary>
		public static byte[] GenerateSaltedHash(byte[] plainText, byte[] salt)
		{
			HashAlgorithm algorithm = new SHA256Managed();

			byte[] plainTextWithSaltBytes =
			  new byte[plainText.Length + salt.Length];

			for (int i = 0; i < plainText.Length; i++)
			{
				plainTextWithSaltBytes[i] = plainText[i];
			}
			for (int i = 0; i < salt.Length; i++)
			{
				plainTextWithSaltBytes[plainText.Length + i] = salt[i];
			}

			return algorithm.ComputeHash(plainTextWithSaltBytes);
		}
		/// <summary>
		/// A null on either side returns false, as do different lengths; otherwise the first
		/// differing byte returns false, so a 32-byte hash never matches a shorter decoded key.
		/// </summary>
		public static bool CompareByteArrays(byte[] array1, byte[] array2)
		{
			if (array1 == null)
				return false;
			if (array2 == null)
				return false;

			if (array1.Length != array2.Length)
				return false;

			for (int i = 0; i < array1.Length; i++)
			{
				if (array1[i] != array2[i])
					return false;
			}
			return true;
		}
		protected override void OnActivated() {
			base.OnActivated();
		}
		protected override void OnDeactivated() {
			base.OnDeactivated();
		}
		private void ShowMessage(string messageText, int Duration, WinMessageType WinType, InformationType informationType) {
			MessageOptions message = new MessageOptions();
			message.Duration = Duration;
			message.Message = string.Format($"{messageText}");
			message.Type = informationType;
			message.Web.Position = InformationPosition.Top;
			message.Win.Caption = "Lanlario";
			message.Win.Type = WinType;
			Application.ShowViewStrategy.ShowMessage(message);
		}
		private void Activated_Execute(object sender, PopupWindowShowActionExecuteEventArgs e) {
			try {
				//re-do here to create the same object then compare it

				StringBuilder sb = new StringBuilder();
				sb.AppendLine(Parameters.Email);
				sb.AppendLine(Parameters.FullName);
				sb.AppendLine(Parameters.Country.Name);
				var orginalString = sb.ToString();
				var data = Encoding.ASCII.GetBytes(orginalString);
				var salt = Encoding.ASCII.GetBytes("Lanlario");
				// Convert.FromBase64String throws FormatException on a malformed key, and the
				// catch block logs that exception and rethrows it.
				if (CompareByteArrays(GenerateSaltedHash(data, salt), Convert.FromBase64String(Parameters.ActivationKey))) {
					IObjectSpace os = Application.CreateObjectSpace();
					// An ActivatedUsers row is added only for an email not already recorded; its
					// Country is the persistent Country whose Name matches the form's, or null if
					// there is none.
					if (os.FindObject<ActivatedUsers>(new BinaryOperator("Email", Parameters.Email)) == null) {
						ActivatedUsers activatedUsers = os.CreateObject<ActivatedUsers>();
						activatedUsers.FullName = Parameters.FullName;
						activatedUsers.Email = Parameters.Email;
						activatedUsers.Country = os.FindObject<Country>(new BinaryOperator("Name", Parameters.Country.Name));
					}
					//Activate the application
					SystemData systemData = os.FindObject<SystemData>(CriteriaOperator.Parse("Key=?", 1));
					Tracer.LogText($"SystemData", (systemData == null).ToString());
					systemData.Data = GenerateSaltedHash(Encoding.ASCII.GetBytes("true"), Encoding.ASCII.GetBytes("Lanlario"));
					os.CommitChanges();
					ShowMessage("Activation Completed", 5000, WinMessageType.Toast, InformationType.Success);
				}
				else {
					ShowMessage("Invalid Activation", 5000, WinMessageType.Toast, InformationType.Error);
				}
			}
			catch (Exception ex) {
				Tracer.LogText(ex.Message);
				Tracer.LogText(ex.StackTrace);
				throw ex;
			}
		}
		private void Activated_CustomizePopupWindowParams(object sender, CustomizePopupWindowParamsEventArgs e) {
			IObjectSpace os = Application.CreateObjectSpace();
			// Each time the popup opens it gets a new object space, so every attempt starts with
			// an empty form.
			Parameters = os.CreateObject<ActivationParametersLocal>();
			e.View = Application.CreateDetailView(os, Parameters);
		}
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.Activated = new PopupWindowShowAction(this.components);
			this.Activated.AcceptButtonCaption = null;
			this.Activated.CancelButtonCaption = null;
			this.Activated.Caption = "Activate";
			this.Activated.ConfirmationMessage = null;
			this.Activated.Id = "b78c2c4e-405d-4043-8f1a-6b4720120443";
			this.Activated.ImageName = "Action_Security_ChangePassword_Active";
			this.Activated.PaintStyle = DevExpress.ExpressApp.Templates.ActionItemPaintStyle.CaptionAndImage;
			this.Activated.ToolTip = null;
			this.Activated.CustomizePopupWindowParams += new CustomizePopupWindowParamsEventHandler(this.Activated_CustomizePopupWindowParams);
			this.Activated.Execute += new PopupWindowShowActionExecuteEventHandler(this.Activated_Execute);
			this.Actions.Add(this.Activated);
		}
	}
}
