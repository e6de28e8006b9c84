/*
 * Four states a model download can be in, including failure.
 */
namespace CYREZA.Core.Transcription;

public enum ModelDownloadState { NotDownloaded, Downloading, Ready, Failed }
