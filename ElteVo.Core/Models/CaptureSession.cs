/*
 * Describes one capture: its id, temp folder, source image path, creation time, annotations, size
 * and save state.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace ElteVo.Core.Models
{
    public class CaptureSession
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string TempFolder { get; set; } = string.Empty;
        public string SourceImagePath { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public List<AnnotationDto> Annotations { get; set; } = new();
        public string? SavedFilePath { get; set; }
        public bool IsSaved { get; set; }
        public bool IsModified { get; set; }
        
        // Image Dimenions
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// Formats CreatedAt to the second, so two sessions created in the same second get equal
        /// titles.
        /// </summary>
        public string DisplayTitle => $"WeeShot_{CreatedAt:yyyy-MM-dd_HH-mm-ss}";
    }
}
