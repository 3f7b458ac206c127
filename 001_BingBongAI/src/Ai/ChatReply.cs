#nullable enable
using System.Net.Http;
using System.Net.Http.Headers;

namespace BingBongAI.Ai;
