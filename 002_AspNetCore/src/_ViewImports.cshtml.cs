using System.Linq.Expressions;
using System.Runtime.CompilerServices;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProWebAdmin;

namespace AspNetCore
{
}
