#nullable enable
using System.Net.Http;
using System.Net.Http.Headers;
using BingBongAI.Log;

namespace BingBongAI.Ai;
