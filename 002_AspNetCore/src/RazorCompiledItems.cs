using Microsoft.AspNetCore.Razor.Hosting;

// The views compiled ahead into src/, each registered under the path of its checksum attribute, so MVC finds them
// like the views compiled from Views/*.cshtml.
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_Home_Machine), "mvc.1.0.view", "/Views/Home/Machine.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_Home_Machines), "mvc.1.0.view", "/Views/Home/Machines.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_Home_RecentActivity), "mvc.1.0.view", "/Views/Home/RecentActivity.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_Home_Settings), "mvc.1.0.view", "/Views/Home/Settings.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_Home_SoftwareUpdateStarted), "mvc.1.0.view", "/Views/Home/SoftwareUpdateStarted.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_Shared_Header), "mvc.1.0.view", "/Views/Shared/Header.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_Shared_Settings_Settings_Client), "mvc.1.0.view", "/Views/Shared/Settings/Settings_Client.cshtml")]
