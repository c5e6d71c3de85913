/*
 * Builds, signs and sends the player's profile-media requests as form posts, and turns the JSON
 * replies into result objects. A lobby first checks CanHydrate, then runs Fetch as a coroutine. An
 * upload goes through TryCreate, which checks and signs the image into an envelope, and that
 * envelope is what the Post coroutine sends. Both signatures come from HmacSha256Hex, keyed with
 * the score key over pipe-joined fields and sent as lowercase hex. The static class keeps no state
 * between calls beyond its constant limits.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Zalritor.UI
{
    /// <summary>
    /// Picks the size limit in TryCreate and the kind name ("avatar" or "banner") that goes into
    /// both the signed message and the form.
    /// </summary>
    public enum ProfileMediaKind
    {
        Avatar,
        Banner
    }

    /// <summary>A checked, signed profile-media upload, ready for <see cref="ProfileMediaUpload.Post"/>.</summary>
    public class ProfileMediaUploadEnvelope
    {
        internal ProfileMediaKind Kind;
        internal string Login;
        internal string Filename;
        internal string ContentType;
        /// <summary>
        /// Re-encoded from the decoded bytes, so any whitespace around the caller's input is gone.
        /// </summary>
        internal string Base64;
        /// <summary>
        /// Lowercase hex of the SHA-256 of the decoded image, 64 characters.
        /// </summary>
        internal string Sha256;
        internal string Nonce;
        /// <summary>
        /// Unix seconds passed to TryCreate as now, the same value that is signed and posted as ts.
        /// </summary>
        internal long Timestamp;
        internal string Signature;
    }

    /// <summary>The player's own profile media, as profileMedia.php answers a fetch.</summary>
    public class ProfileMediaFetchResult
    {
        public bool Ok;
        public string AvatarUrl;
        /// <summary>The banner everyone sees (approved).</summary>
        public string BannerUrl;
        /// <summary>The banner the owner last uploaded, shown to the owner while it is under review.</summary>
        public string OwnerBannerUrl;
        public bool BannerUnderReview;
    }

    public class ProfileMediaUploadResult
    {
        public bool Ok;
        public string Error;
        public string Url;
        public bool UnderReview;
    }

    /// <summary>
    /// The player's avatar and banner on the PHP back end (profileMedia.php): a fetch for the lobby once per login,
    /// and uploads signed with the login's score key (HMAC-SHA256 over kind, login, image hash, nonce and time).
    /// Only registered accounts with a live score key may upload; PNG, JPEG or WebP, avatars up to 1 MB,
    /// banners up to 3 MB.
    /// </summary>
    public static class ProfileMediaUpload
    {
        /// <summary>
        /// The limits apply to the decoded bytes, not the Base64 text: an avatar of exactly
        /// 1,048,576 bytes passes, and one byte more is refused.
        /// </summary>
        private const int MaxAvatarBytes = 1024 * 1024;
        private const int MaxBannerBytes = 3 * 1024 * 1024;
        private static readonly string[] AllowedContentTypes = { "image/png", "image/jpeg", "image/webp" };

        /// <summary>
        /// Field names match the reply's JSON keys, because JsonUtility maps by field name; a key
        /// the reply lacks keeps its default (false or null).
        /// </summary>
        [Serializable]
        private class FetchReply
        {
            public bool ok;
            public string avatarUrl;
            public string bannerUrl;
            public string ownerBannerUrl;
            public bool bannerUnderReview;
        }

        [Serializable]
        private class PostReply
        {
            public bool ok;
            public string error;
            public string url;
            public bool underReview;
        }

        /// <summary>
        /// Only a logged-in, non-guest login that is not blank and does not look like an IP address
        /// may fetch.
        /// </summary>
        public static bool CanHydrate(bool logged, bool isGuest, string login)
        {
            return logged && !isGuest && !string.IsNullOrWhiteSpace(login) && !GuestNickname.LooksLikeIp(login);
        }

        /// <summary>Fetches the login's media; signed with the score key (while it is live) so the owner also
        /// gets the banner under review.</summary>
        public static IEnumerator Fetch(string endpoint, string login, Action<ProfileMediaFetchResult> callback,
            string scoreKey, int scoreKeyExp)
        {
            WWWForm form = new WWWForm();
            form.AddField("action", "fetch");
            form.AddField("login", login ?? "");
            // The key counts as live only while its expiry is strictly later than now, so an
            // expiry equal to now is treated as expired.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!string.IsNullOrEmpty(scoreKey) && scoreKeyExp > now)
            {
                string ts = now.ToString(CultureInfo.InvariantCulture);
                form.AddField("ts", ts);
                // The signed message is the fetch prefix, the login and ts joined by pipes: login
                // pilot7 at ts 1000 gives "profile-media-fetch|pilot7|1000". Without a live key
                // the form carries no ts or sig.
                form.AddField("sig", HmacSha256Hex(scoreKey, "profile-media-fetch|" + login + "|" + ts));
            }
            using (UnityWebRequest request = UnityWebRequest.Post(endpoint, form))
            {
                yield return request.SendWebRequest();
                // A failed request and unparsable JSON both give a null reply, which becomes Ok
                // false with no URLs.
                FetchReply reply = request.result == UnityWebRequest.Result.Success
                    ? Read<FetchReply>(request.downloadHandler.text) : null;
                callback?.Invoke(reply == null
                    ? new ProfileMediaFetchResult { Ok = false }
                    : new ProfileMediaFetchResult
                    {
                        Ok = reply.ok,
                        AvatarUrl = reply.avatarUrl,
                        BannerUrl = reply.bannerUrl,
                        OwnerBannerUrl = string.IsNullOrEmpty(reply.ownerBannerUrl) ? null : reply.ownerBannerUrl,
                        BannerUnderReview = reply.bannerUnderReview
                    });
            }
        }

        /// <summary>Checks an upload and signs it; <paramref name="rejection"/> says why one is refused.</summary>
        public static bool TryCreate(ProfileMediaKind kind, string login, string scoreKey, int scoreKeyExp,
            bool guestOrUnregistered, string filename, string contentType, string base64, long now,
            out ProfileMediaUploadEnvelope envelope, out string rejection)
        {
            envelope = null;
            rejection = null;
            byte[] bytes = null;
            // Checks run in this order, and only the first failing one sets rejection: account,
            // key expiry, content type (matched case-insensitively), decoding, size. The bytes are
            // decoded inside the condition so the size check can reuse them, and empty, malformed
            // or zero-length data all get the same message.
            if (guestOrUnregistered || string.IsNullOrWhiteSpace(login))
                rejection = "Sign in with a registered account to upload a photo.";
            else if (string.IsNullOrEmpty(scoreKey) || scoreKeyExp <= now)
                rejection = "Your login session has expired. Please re-login.";
            else if (Array.IndexOf(AllowedContentTypes, (contentType ?? "").ToLowerInvariant()) < 0)
                rejection = "Choose a PNG, JPEG or WebP image.";
            else if (string.IsNullOrWhiteSpace(base64) || (bytes = Decode(base64)) == null || bytes.Length == 0)
                rejection = "The image could not be read.";
            else if (bytes.Length > (kind == ProfileMediaKind.Avatar ? MaxAvatarBytes : MaxBannerBytes))
                rejection = kind == ProfileMediaKind.Avatar
                    ? "The avatar is too large (1 MB at most)."
                    : "The banner is too large (3 MB at most).";
            if (rejection != null) return false;

            // The kind name goes into the signature and also becomes the filename when none is
            // given.
            string kindName = kind == ProfileMediaKind.Avatar ? "avatar" : "banner";
            string sha256;
            // The hash covers the decoded bytes, so it does not change with whitespace around the
            // Base64 input.
            using (SHA256 hash = SHA256.Create())
                sha256 = Hex(hash.ComputeHash(bytes));
            // A fresh GUID in N format, 32 hex digits with no dashes. Two uploads of the same
            // image in the same second therefore still get different nonces and signatures.
            string nonce = Guid.NewGuid().ToString("N");
            // The filename keeps only its last path segment, so a trimmed "pics/me.png" becomes
            // "me.png". The signed message follows the pattern
            // "profile-media|avatar|pilot7|<sha256>|<nonce>|1000".
            envelope = new ProfileMediaUploadEnvelope
            {
                Kind = kind,
                Login = login,
                Filename = string.IsNullOrWhiteSpace(filename) ? kindName : System.IO.Path.GetFileName(filename.Trim()),
                ContentType = contentType.ToLowerInvariant(),
                Base64 = Convert.ToBase64String(bytes),
                Sha256 = sha256,
                Nonce = nonce,
                Timestamp = now,
                Signature = HmacSha256Hex(scoreKey, "profile-media|" + kindName + "|" + login + "|" + sha256 + "|"
                    + nonce + "|" + now.ToString(CultureInfo.InvariantCulture))
            };
            return true;
        }

        /// <summary>
        /// Expects an envelope from TryCreate. Every field is posted exactly as it was signed, with
        /// ts written as invariant digits.
        /// </summary>
        public static IEnumerator Post(string endpoint, ProfileMediaUploadEnvelope envelope,
            Action<ProfileMediaUploadResult> callback)
        {
            WWWForm form = new WWWForm();
            form.AddField("action", "upload");
            form.AddField("kind", envelope.Kind == ProfileMediaKind.Avatar ? "avatar" : "banner");
            form.AddField("login", envelope.Login);
            form.AddField("filename", envelope.Filename);
            form.AddField("contentType", envelope.ContentType);
            form.AddField("data", envelope.Base64);
            form.AddField("sha256", envelope.Sha256);
            form.AddField("nonce", envelope.Nonce);
            form.AddField("ts", envelope.Timestamp.ToString(CultureInfo.InvariantCulture));
            form.AddField("sig", envelope.Signature);
            using (UnityWebRequest request = UnityWebRequest.Post(endpoint, form))
            {
                yield return request.SendWebRequest();
                // The body is parsed even when the request failed, so an error response that
                // carries JSON still yields its error text.
                PostReply reply = Read<PostReply>(request.downloadHandler.text);
                // With no parsable reply, the request's own error is used, or a generic message
                // when it has none. With a reply, Ok needs both the reply's ok and a successful
                // request, and the reply's error takes precedence over the request's.
                if (reply == null)
                    callback?.Invoke(new ProfileMediaUploadResult
                    {
                        Ok = false,
                        Error = request.error ?? "Profile media upload failed."
                    });
                else
                    callback?.Invoke(new ProfileMediaUploadResult
                    {
                        Ok = reply.ok && request.result == UnityWebRequest.Result.Success,
                        Error = string.IsNullOrEmpty(reply.error) ? request.error : reply.error,
                        Url = reply.url,
                        UnderReview = reply.underReview
                    });
            }
        }

        /// <summary>
        /// A null key or message is hashed as an empty string; the output is 64 lowercase hex
        /// characters.
        /// </summary>
        public static string HmacSha256Hex(string key, string message)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? "")))
                return Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(message ?? "")));
        }

        private static string Hex(byte[] bytes)
        {
            // Two characters per byte, with a leading zero where needed: 0x0A becomes "0a".
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static byte[] Decode(string base64)
        {
            // Trims first; malformed Base64 returns null instead of throwing, and TryCreate treats
            // that as an unreadable image.
            try { return Convert.FromBase64String(base64.Trim()); }
            catch (FormatException) { return null; }
        }

        private static T Read<T>(string json) where T : class
        {
            // JsonUtility throws ArgumentException on invalid JSON, and that becomes null, which
            // both coroutines handle as no reply.
            try { return JsonUtility.FromJson<T>(json); }
            catch (ArgumentException) { return null; }
        }
    }
}
