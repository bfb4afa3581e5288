using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProShared
{
    public class Trie<T>
    {
        public bool TryGetValue(string key, out T value) => throw new NotImplementedException();
        public void Add(string key, T value) => throw new NotImplementedException();
        public IEnumerable<KeyValuePair<string, T>> GetByPrefix(string prefix) => throw new NotImplementedException();
    }
}
