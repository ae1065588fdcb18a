using System.Security.Cryptography;
using System.Text.Json;

namespace SytaRio.Services;
