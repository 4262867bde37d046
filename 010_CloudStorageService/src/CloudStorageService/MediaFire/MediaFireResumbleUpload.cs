/*
 * Uploads a stream to a MediaFire folder. It hashes the stream and asks the service whether a
 * resumable upload is needed. If a file with that hash already exists, it returns that file's info
 * without uploading. Otherwise it sends the file one unit at a time through a shared
 * ResumbleUploadContext that tracks the current unit and the finished length. After the last unit
 * it polls the upload key until a file id is returned and builds a FileInfo from it.
 */
using CloudStorageService;
using CloudStorageService.MediaFire;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace CloudStorageService.MediaFire
{
    static class MediaFireResumbleUpload
    {
        public static Task<FileInfo> UploadFileResumble(string uploadFileName, string folderId, Stream stream, CancellationToken cancellationToken, Action<long> progress, MediaFireService service, string updateId = null)
        {
            return Task<FileInfo>.Factory.StartNewTCS<FileInfo>(tcs =>
            {
                // The same hash is sent to the pre-upload check and later stored in the upload
                // context, so both requests describe the same content.
                var fileHash = MediaFireAPI.CalculateFileHash(stream);
                MediaFireAPI.PreuploadResumable(uploadFileName, folderId, fileHash, stream, service)
                .ContinueWithTCS(tcs, resumableMessageContent =>
                {
                    if (resumableMessageContent.resumableUploadDetails != null) //resumble upload
                    {
                        // The stream is sent to the upload endpoint with the target folder id as
                        // uploadkey.
                        var url = String.Format(ServiceSettings.Address("MediaFire.www.mediafire.com", "http://www.mediafire.com") + "/api/upload/{0}.php?response_format=json", "upload") + "&uploadkey=" + folderId;
                        if (updateId != null)
                        {
                            // When updateId is given, it is passed as quickkey, the same kind of
                            // id that later fills FileInfo.quickKey.
                            url += "&quickkey=" + updateId;
                        }

                        PerformUploadFileResumble(tcs, url, uploadFileName, fileHash, resumableMessageContent.resumableUploadDetails, stream, cancellationToken, progress, service);
                    }
                    else if (resumableMessageContent.existedFileId != null) //quick save
                    {
                        MediaFireAPI.GetFileInfo(resumableMessageContent.existedFileId, service)
                        .ContinueWithTCS(tcs, fileInfo => tcs.SetResult(fileInfo));
                    }
                });
            });
        }

        private static void PerformUploadFileResumble(TaskCompletionSource<FileInfo> uploadTcs,
            string url, string uploadfileName, string hash, ResumableUploadDetails details, Stream stream, CancellationToken cancellationToken, Action<long> progress, MediaFireService service)
        {
            // The server returns the unit bitmap as 16-bit words, and CombineBitmap joins them
            // into 32-bit ints before they go into the context.
            var context = new ResumbleUploadContext(url, uploadfileName, hash, details.eachUnitSize, details.numberOfUnits, CombineBitmap(details.uploadBitmap.words));
            StartUploadResumbleByUnit(context, stream, cancellationToken, progress, service)
                .ContinueWithTCS(uploadTcs, uploadedKey =>
            {
                // The upload yields only a key, so the file's id, date and size come from polling
                // with that key.
                MediaFireAPI.RetrievePollUploadResult(uploadedKey, service, cancellationToken)
                    .ContinueWithTCS(uploadTcs, pollUploadResult =>
                {
                    var fileInfo = new FileInfo()
                    {
                        quickKey = pollUploadResult.fileId,
                        fileName = uploadfileName,
                        createdDateString = pollUploadResult.createdDateString,
                        fileSize = Convert.ToInt64(pollUploadResult.fileSize)
                    };

                    uploadTcs.SetResult(fileInfo);
                });
            });
        }

        private static Task<string> StartUploadResumbleByUnit(ResumbleUploadContext context, Stream stream, CancellationToken cancellationToken, Action<long> progressAction, MediaFireService service)
        {
            return Task<string>.Factory.StartNewTCS<string>(tcs =>
            {
                // Units report progress relative to their own start. Adding FinishedTotalLength,
                // read at each call, turns this into an overall count: for example, 4,000,000
                // bytes finished plus 1,000 reported gives 4,001,000.
                Action<long> updatedProgressAction = progressValue => progressAction(context.FinishedTotalLength + progressValue);
                StartUploadResumbleByUnitTCS(tcs, context, stream, cancellationToken, updatedProgressAction, service);
            });
        }

        private static void StartUploadResumbleByUnitTCS(TaskCompletionSource<string> tcs,
            ResumbleUploadContext context, Stream stream, CancellationToken cancellationToken, Action<long> progressAction, MediaFireService service)
        {
            // Uploads context.CurrentUnitId and then either finishes or moves to the next unit.
            // The recursion runs once per remaining unit.
            MediaFireAPI.UploadResumbleByUnit(
                context, stream, cancellationToken, progressAction, service)
                .ContinueWithTCSTask(tcs, task =>
                {
                    // A fault or cancellation on any unit ends the whole upload at once. A success
                    // ends it only on the last unit, whose result string becomes the upload key.
                    if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled ||
                        (task.Status == TaskStatus.RanToCompletion && context.CurrentUnitId == context.UnitCount - 1))
                    {
                        task.TransferToTCS(tcs);
                        return;
                    }

                    // The context must be advanced before the recursive call, or the same unit
                    // would be sent again.
                    context.NextUnitId();
                    StartUploadResumbleByUnitTCS(tcs, context, stream, cancellationToken, progressAction, service);
                });
        }

        /// <summary>
        /// Convert 16bit integer[] to original 32bit integer[]
        /// </summary>
        private static int[] CombineBitmap(ushort[] words)
        {
            // Two 16-bit words fill one int, rounding up. Three words give two ints, and the
            // second int's high half stays zero.
            var intCount = (words.Length + 1) / 2;
            var intWords = new int[intCount];
            for (int i = 0; i < words.Length; ++i)
            {
                var item = (uint)intWords[i / 2];
                if ((i % 2) == 0)
                {
                    // Even indexes fill the low 16 bits, odd indexes the high 16 bits. For
                    // example, words {0x0001, 0x0002, 0x0003} give {0x00020001, 0x00000003}.
                    item |= words[i] & 0x0000FFFFu;
                }
                else
                {
                    item |= ((uint)words[i] << 16) & 0xFFFF0000u;
                }

                intWords[i / 2] = (int)item;
            }

            return intWords;
        }

    }
}
