/*
 * Captures the HTTP session id and user name at construction and stores a requested view model
 * name and id. RequestViewModel sets the name and id, and GetViewModelClass returns the stored
 * name, which is null until a request is made.
 */
using System;

namespace StreamingApp
{
    public class StreamingAppScopedService : IDisposable
    {
        private string _sessionid;
        private string _userid;

        private StreamingAppOneBlazorSession _StreamingAppOneBlazorSession;

        private string _ViewModelName;
        private string _id;

        /// <summary>
        /// Needs a live HttpContext with session state configured. Identity.Name is null for an
        /// unauthenticated user.
        /// </summary>
        public StreamingAppScopedService(Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
        {
            _sessionid = httpContextAccessor.HttpContext.Session.Id;
            _userid = httpContextAccessor.HttpContext.User.Identity.Name;
        }


        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only sets disposedValue; nothing is released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {



                }

                disposedValue = true;
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        public string GetViewModelClass()
        {
            return _ViewModelName;
        }

        /// <summary>
        /// Overwrites any earlier request without checking the values.
        /// </summary>
        public void RequestViewModel(string name, string id)
        {
            _ViewModelName = name;
            _id = id;
        }

    }
}
