/*
 * Defines the kinds of annotation and a flat, fully settable record for one annotation:
 * identifier, kind, point data, styling values and a text or number payload. Most properties carry
 * defaults, so a new instance is usable before any field is set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shapes;

namespace ElteVo.Core.Models
{
    public enum AnnotationType
    {
        Pen,
        Line,
        Arrow,
        Rectangle,
        Ellipse,
        Text,
        Highlighter,
        Number,
        Blur,
        Emoji,
        Crop,
        Eraser
    }

    public class AnnotationDto
    {
        /// <summary>
        /// Each new instance gets its own fresh GUID string unless a caller assigns one.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public AnnotationType Type { get; set; }

        // Geometric Coords
        public List<PointDto> Points { get; set; } = new();
        public PointDto StartPoint { get; set; }
        public PointDto EndPoint { get; set; }

        // Styling
        public string Color { get; set; } = "#FF0000"; // Default Red
        public double StrokeThickness { get; set; } = 2.0;
        public double FontSize { get; set; } = 14.0;
        public double Opacity { get; set; } = 1.0;

        // Payload
        public string TextContent { get; set; }
        public int NumberValue { get; set; }
    }
}
