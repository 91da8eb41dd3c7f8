namespace YScript.Modules.Zip.Locales;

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
				global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("YScript.Modules.Zip.Locales.SR", typeof(SR).Assembly);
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

	internal static string Err_IORequired => ResourceManager.GetString("Err_IORequired", resourceCulture);

	internal static string Err_InvalidMode => ResourceManager.GetString("Err_InvalidMode", resourceCulture);

	internal static string Err_ArchiveNotFound => ResourceManager.GetString("Err_ArchiveNotFound", resourceCulture);

	internal static string Err_InvalidArchiveContent => ResourceManager.GetString("Err_InvalidArchiveContent", resourceCulture);

	internal static string Err_ArchiveHandleClosed => ResourceManager.GetString("Err_ArchiveHandleClosed", resourceCulture);

	internal static string Err_ArchiveAlreadyExists => ResourceManager.GetString("Err_ArchiveAlreadyExists", resourceCulture);

	internal static string Err_EntryNotFound => ResourceManager.GetString("Err_EntryNotFound", resourceCulture);

	internal static string Err_EntryAlreadyExists => ResourceManager.GetString("Err_EntryAlreadyExists", resourceCulture);

	internal static string Err_EntryIsDirectory => ResourceManager.GetString("Err_EntryIsDirectory", resourceCulture);

	internal static string Err_FileNotFound => ResourceManager.GetString("Err_FileNotFound", resourceCulture);

	internal static string Err_FileAlreadyExists => ResourceManager.GetString("Err_FileAlreadyExists", resourceCulture);

	internal static string Err_DirectoryNotFound => ResourceManager.GetString("Err_DirectoryNotFound", resourceCulture);

	internal static string Err_FileOperationFailed => ResourceManager.GetString("Err_FileOperationFailed", resourceCulture);
}
