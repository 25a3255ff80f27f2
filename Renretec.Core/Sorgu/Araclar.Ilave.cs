using System.Text.Json.Nodes;
using Renretec.Core.Kapi;

namespace Renretec.Core.Sorgu;
