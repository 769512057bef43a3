/*
 * Keeps prompt templates in the shared data list and scopes every read and write to the signed-in
 * user's email. With no user, Mine returns an empty list, Save returns null and Delete does
 * nothing. Save and Delete persist through the context's Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorroZa.Models;
using NorroZa.Shell;

namespace NorroZa.Services
{
    /// <summary>提示词模板库：分「公开」与「我的」两类。</summary>
    public class TemplateService
    {
        private readonly AppCtx _ctx;
        public TemplateService(AppCtx ctx) { _ctx = ctx; }

        /// <summary>我可见的模板：公开模板 + 自己创建的模板，公开在前，再按创建时间倒序。</summary>
        public List<PromptTemplate> Mine()
        {
            if (_ctx.Auth == null || _ctx.Auth.CurrentUser == null) return new List<PromptTemplate>();
            var email = _ctx.Auth.CurrentUser.Email;
            return _ctx.Data.Templates
                .Where(t => t.Public || t.UserEmail == email)
                .OrderBy(t => t.Public ? 0 : 1)
                .ThenByDescending(t => t.CreatedAt)
                .ToList();
        }

        /// <summary>
        /// Works as an upsert. An id that is empty, unknown or owned by someone else, such as
        /// another user's public template, produces a new record with a fresh id, so other users'
        /// templates are never edited.
        /// </summary>
        public PromptTemplate Save(string id, string name, string prompt, string kind)
        {
            if (_ctx.Auth == null || _ctx.Auth.CurrentUser == null) return null;
            PromptTemplate t = null;
            if (!string.IsNullOrEmpty(id))
                t = _ctx.Data.Templates.FirstOrDefault(x => x.Id == id && x.UserEmail == _ctx.Auth.CurrentUser.Email);
            if (t == null)
            {
                t = new PromptTemplate { Id = Store.NewId("TPL"), UserEmail = _ctx.Auth.CurrentUser.Email, CreatedAt = DateTime.Now };
                _ctx.Data.Templates.Add(t);
            }
            t.Name = name;
            t.Prompt = prompt;
            t.Kind = kind;
            _ctx.Save();
            return t;
        }

        public void Delete(string id)
        {
            if (_ctx.Auth == null || _ctx.Auth.CurrentUser == null) return;
            // Iterates backwards so RemoveAt does not shift unvisited items. Every matching entry
            // is removed, including duplicates.
            for (int i = _ctx.Data.Templates.Count - 1; i >= 0; i--)
            {
                var t = _ctx.Data.Templates[i];
                if (t.Id == id && t.UserEmail == _ctx.Auth.CurrentUser.Email)
                    _ctx.Data.Templates.RemoveAt(i);
            }
            // Persists even when nothing matched.
            _ctx.Save();
        }
    }
}
