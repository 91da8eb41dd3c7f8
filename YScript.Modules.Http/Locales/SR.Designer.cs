namespace YScript.Modules.Http.Locales;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
internal class SR {
	private static global::System.Resources.ResourceManager resourceMan;

	private static global::System.Globalization.CultureInfo resourceCulture;

	internal SR() {
	}

	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	internal static global::System.Resources.ResourceManager ResourceManager {
		get {
			if (object.ReferenceEquals(resourceMan, null)) {
				global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("YScript.Modules.Http.Locales.SR", typeof(SR).Assembly);
				resourceMan = temp;
			}
			return resourceMan;
		}
	}

	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	internal static global::System.Globalization.CultureInfo Culture {
		get {
			return resourceCulture;
		}
		set {
			resourceCulture = value;
		}
	}

	internal static string Err_InvalidMethod => ResourceManager.GetString("Err_InvalidMethod", resourceCulture);

	internal static string Err_InvalidUrl => ResourceManager.GetString("Err_InvalidUrl", resourceCulture);

	internal static string Err_IORequired => ResourceManager.GetString("Err_IORequired", resourceCulture);

	internal static string Err_InvalidFileTarget => ResourceManager.GetString("Err_InvalidFileTarget", resourceCulture);

	internal static string Err_FileTargetNotWritable => ResourceManager.GetString("Err_FileTargetNotWritable", resourceCulture);

	internal static string Err_FileTargetNotReadable => ResourceManager.GetString("Err_FileTargetNotReadable", resourceCulture);

	internal static string Err_MissingJsonModule => ResourceManager.GetString("Err_MissingJsonModule", resourceCulture);

	internal static string Err_CannotEncodeBodyAsContentType => ResourceManager.GetString("Err_CannotEncodeBodyAsContentType", resourceCulture);

	internal static string Err_InvalidBodyType => ResourceManager.GetString("Err_InvalidBodyType", resourceCulture);

	internal static string Err_ConflictingBodySource => ResourceManager.GetString("Err_ConflictingBodySource", resourceCulture);

	internal static string Err_RequestFailed => ResourceManager.GetString("Err_RequestFailed", resourceCulture);

	internal static string Err_NoJsonBody => ResourceManager.GetString("Err_NoJsonBody", resourceCulture);

	internal static string Err_UnsupportedKeyType => ResourceManager.GetString("Err_UnsupportedKeyType", resourceCulture);
}
