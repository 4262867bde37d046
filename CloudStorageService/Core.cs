namespace CloudStorageService { }
