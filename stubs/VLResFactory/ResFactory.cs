// Stand-in for the VLResFactory resource system: only the members that src/ calls. Resources are
// files named by their resource id; LocalFolder holds what this machine already has, and
// DownloadFolder stands in for the asset server. A clip file is one line: its length in seconds,
// then "loop" or "once". The other arguments that src/ passes (empty strings, null, false) are
// taken and not used.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace VLResFactory {
    public enum LoaderResType {
        Rest_AnimationClip,
    }

    public class AssetFileInfo {
        public string Error;
        public string LocalPath;
    }

    public class ResLoadInfo {
        public string errorMsg;
        internal object res;

        public object Get() {
            return res;
        }
    }

    public class ResFactory {
        public static ResFactory Instance { get; } = new ResFactory();

        public string LocalFolder { get; set; } = "res/local";
        public string DownloadFolder { get; set; } = "res/download";

        /// <summary>The path of the local file, or "" when it is not there.</summary>
        public string GetFilePathByResourceId(string resID, string variant, string extension, string group) {
            var path = Path.Combine(LocalFolder, resID);
            return File.Exists(path) ? path : "";
        }

        /// <summary>
        /// Copies the file from the download folder into the local folder on the next engine frame,
        /// then calls back with its LocalPath, or with Error when the download folder lacks it.
        /// </summary>
        public void GetAssetFile(string resID, Action<AssetFileInfo> callback, object progress, bool highPriority, string group) {
            EngineLoop.QueueForNextFrame(() => {
                var info = new AssetFileInfo();
                var source = Path.Combine(DownloadFolder, resID);
                if (File.Exists(source)) {
                    Directory.CreateDirectory(LocalFolder);
                    info.LocalPath = Path.Combine(LocalFolder, resID);
                    File.Copy(source, info.LocalPath, true);
                }
                else {
                    info.Error = "no such resource to download: " + resID;
                }
                callback(info);
            });
        }

        /// <summary>Reads a clip file into an AnimationClip named by its resource id.</summary>
        public void LoadResByPath(LoaderResType type, string path, Action<ResLoadInfo> callback, object userData, bool async) {
            var info = new ResLoadInfo();
            var words = File.Exists(path) ? File.ReadAllText(path).Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            if (words.Length == 2 && float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var length)
                && (words[1] == "loop" || words[1] == "once")) {
                info.res = new AnimationClip { name = Path.GetFileName(path), length = length, isLooping = words[1] == "loop" };
            }
            else {
                info.errorMsg = "not a clip file: " + path;
            }
            callback(info);
        }
    }
}
